/*
 * Runs a caller's asynchronous operation, passing it a string and cancellation, for an expected
 * account key.
 */
namespace BrineVel.ClientObservability;

public interface IObservationAuthentication
{
    Task<T> ExecuteAsync<T>(
        string expectedAccountKey,
        Func<string, CancellationToken, Task<T>> operation,
        CancellationToken cancellation);
}
