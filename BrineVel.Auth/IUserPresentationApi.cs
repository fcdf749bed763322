/*
 * Reads and saves the caller's own presentation profile and reads another user's public
 * presentation by user ID, each with an access token.
 */
namespace BrineVel.Auth;

public interface IUserPresentationApi
{
	Task<UserPresentationProfile> GetUserPresentationAsync(string accessToken, CancellationToken cancellationToken);
	Task<UserPresentationProfile> SaveUserPresentationAsync(string accessToken, UserPresentationProfile profile, CancellationToken cancellationToken);
	Task<PublicUserPresentation> GetPublicUserPresentationAsync(string accessToken, string userId, CancellationToken cancellationToken);
}
