/*
 * Enumerates the outcomes a send can report, from accepted to invalid payload.
 */
using System.Threading.Channels;

namespace BrineVel.ClientObservability;

public enum ObservationSendStatus
{
    Accepted,
    Retryable,
    Unauthorized,
    Rejected,
    Disabled,
    InvalidPayload,
}
