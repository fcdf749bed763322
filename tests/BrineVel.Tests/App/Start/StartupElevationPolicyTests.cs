/*
 * Checks StartupElevationPolicy.Decide against whether the process is elevated, the current
 * account SID and the command line. With no arguments, an unelevated start gives Ask and an
 * elevated one gives Continue. The --administrator-start argument leads to Continue only when
 * elevated and followed by the same SID. An extra argument after it, as in the last row, gives
 * Reject.
 */
using BrineVel.App;

namespace BrineVel.Tests.App.Start;

public sealed class StartupElevationPolicyTests
{
    /// <summary>
    /// Passed as the current account's SID in every row; the row with S-1-5-21-2000 shows a
    /// different account being rejected.
    /// </summary>
    private const string Sid = "S-1-5-21-1000";

    [Theory]
    [InlineData(false, new string[0], "Ask")]
    [InlineData(true, new string[0], "Continue")]
    [InlineData(true, new[] { "--administrator-start", Sid }, "Continue")]
    [InlineData(true, new[] { "--administrator-start", "S-1-5-21-2000" }, "Reject")]
    [InlineData(false, new[] { "--administrator-start", Sid }, "Reject")]
    [InlineData(true, new[] { "--administrator-start", Sid, "--economy-history-replay" }, "Reject")]
    public void ResumeArgumentIsAcceptedOnlyFromTheSameAccountElevated(
        bool isAdministrator, string[] arguments, string expected)
    {
        // The expected decision arrives as a name and is parsed, so a misspelled name throws
        // instead of comparing.
        Assert.Equal(Enum.Parse<StartupElevationDecision>(expected), StartupElevationPolicy.Decide(isAdministrator, Sid, arguments));
    }
}
