/*
 * Sends heartbeats and usage batches for an expected account key, and each call reports its
 * outcome as an ObservationSendResult.
 */
namespace BrineVel.ClientObservability;

public interface IObservationTransport
{
    Task<ObservationSendResult> SendHeartbeatAsync(
        string expectedAccountKey,
        ObservationHeartbeat heartbeat,
        CancellationToken cancellation);

    Task<ObservationSendResult> SendUsageAsync(
        string expectedAccountKey,
        ObservationUsageBatch batch,
        CancellationToken cancellation);
}
