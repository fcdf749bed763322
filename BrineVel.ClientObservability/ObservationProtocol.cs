/*
 * Defines two enums: where a statistics setting came from, and which kind of diagnostic is being
 * reported.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrineVel.ClientObservability;

public enum ObservationStatisticsSource
{
    ProductDefault,
    UserOptIn,
    UserOptOut,
}

public enum ObservationDiagnosticKind
{
    HeartbeatResult,
    UsageResult,
    QueueDropped,
    InternalFailure,
}
