/*
 * Decides at startup whether to continue, to ask for elevation or to reject, based on
 * administrator status and the resume marker argument.
 */
namespace BrineVel.App;

internal static class StartupElevationPolicy
{
    internal const string ResumeArgument = "--administrator-start";

    /// <summary>
    /// With the marker present, only exactly [marker, current SID] while elevated continues; an
    /// extra argument, a missing SID or a SID mismatch gives Reject. Without the marker,
    /// non-administrators get Ask.
    /// </summary>
    internal static StartupElevationDecision Decide(bool isAdministrator, string? currentSid, string[] arguments) =>
        arguments.Contains(ResumeArgument, StringComparer.Ordinal)
            ? arguments.Length == 2 && arguments[0] == ResumeArgument && isAdministrator &&
              !string.IsNullOrWhiteSpace(currentSid) && arguments[1] == currentSid
                ? StartupElevationDecision.Continue
                : StartupElevationDecision.Reject
            : isAdministrator ? StartupElevationDecision.Continue : StartupElevationDecision.Ask;
}
