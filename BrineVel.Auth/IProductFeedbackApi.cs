/*
 * Submits user feedback with an access token and returns a receipt.
 */
namespace BrineVel.Auth;

public interface IProductFeedbackApi
{
	Task<FeedbackReceipt> SubmitFeedbackAsync(string accessToken, FeedbackSubmission submission, CancellationToken cancellationToken);
}
