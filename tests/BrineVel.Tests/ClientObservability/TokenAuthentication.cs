/*
 * Runs the operation at once with the token "token-" plus the account key, which tests then see as
 * "Bearer token-account-1".
 */
using BrineVel.ClientObservability;

namespace BrineVel.Tests.ClientObservability;

internal sealed class TokenAuthentication : IObservationAuthentication
{
    public Task<T> ExecuteAsync<T>(string expectedAccountKey, Func<string, CancellationToken, Task<T>> operation, CancellationToken cancellation) =>
        operation("token-" + expectedAccountKey, cancellation);
}
