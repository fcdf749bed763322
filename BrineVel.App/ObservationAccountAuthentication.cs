using BrineVel.Auth;
using BrineVel.ClientObservability;

namespace BrineVel.App;

/// <summary>
/// Hands the account session's access token to observation and economy calls, only while the
/// expected user is signed in. A refused token is refreshed once from the stored refresh token and
/// the call retried for the same user; a second refusal reaches the caller.
/// </summary>
internal sealed class ObservationAccountAuthentication : IObservationAuthentication
{
    private readonly ProductAccountSession _session;

    public ObservationAccountAuthentication(ProductAccountSession session)
        => _session = session ?? throw new ArgumentNullException(nameof(session));

    public async Task<T> ExecuteAsync<T>(
        string expectedAccountKey,
        Func<string, CancellationToken, Task<T>> operation,
        CancellationToken cancellation)
    {
        try
        {
            return await _session.ExecuteObservationAsync(expectedAccountKey, operation, cancellation).ConfigureAwait(false);
        }
        catch (ObservationUnauthorizedException)
        {
            // A failed refresh leaves the session signed out, and the retry then refuses the call.
            await _session.RestoreAsync(cancellation).ConfigureAwait(false);
            return await _session.ExecuteObservationAsync(expectedAccountKey, operation, cancellation).ConfigureAwait(false);
        }
    }
}
