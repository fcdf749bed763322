/*
 * Reads season progress for a catalog ID and writes a progress operation, each with a token.
 */
namespace BrineVel.Auth;

public interface ISeasonProgressApi
{
	Task<SeasonProgressSnapshot> GetSeasonProgressAsync(string token, string catalogId, CancellationToken cancellationToken);
	Task<SeasonProgressResult> WriteSeasonProgressAsync(string token, SeasonProgressWrite operation, CancellationToken cancellationToken);
}
