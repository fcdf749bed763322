/*
 * Saves presentation fields, getting back a profile, or a game identity, getting back an identity;
 * both take a token.
 */
namespace BrineVel.Auth;

public interface IUserPresentationFieldsApi
{
	Task<UserPresentationProfile> SavePresentationFieldsAsync(string token, UserPresentationFields fields, CancellationToken cancellationToken);
	Task<UserGameIdentity> SaveGameIdentityAsync(string token, UserGameIdentity identity, CancellationToken cancellationToken);
}
