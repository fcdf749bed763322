/*
 * Checks StartupToolGuard.Check, which takes a delegate that lists process names. A name matching
 * a ruled tool blocks the start and is logged under its tool key. Other names pass. An exception
 * from the delegate is reported as EnumerationFailed without blocking.
 */
using BrineVel.App;

namespace BrineVel.Tests.App.Start;

public sealed class StartupToolGuardTests
{
    [Fact]
    public void RunningToolFromTheRulesBlocksAndNamesItInTheLog()
    {
        // DEVENV in upper case still maps to StartupTool.VisualStudio, so the match ignores case,
        // while the other two names are ignored.
        var check = StartupToolGuard.Check(() => ["explorer", "DEVENV", "svchost"]);

        Assert.True(check.ShouldBlock);
        Assert.Equal(StartupTool.VisualStudio, check.Detected);
        // LogData holds the key "tools" as a string array of tool keys, here the single entry
        // visual_studio.
        Assert.Equal(["visual_studio"], (string[])check.LogData["tools"]!);
    }

    [Fact]
    public void OtherProcessesDoNotBlock()
    {
        // None of these names match a rule, so nothing is detected and the listing counts as
        // successful.
        var check = StartupToolGuard.Check(() => ["explorer", "DeltaForceClient-Win64-Shipping", "codes"]);

        Assert.False(check.ShouldBlock);
        Assert.False(check.EnumerationFailed);
    }

    [Fact]
    public void FailedEnumerationIsReportedWithoutBlocking()
    {
        // The delegate throws instead of returning names, as when listing processes fails; Check
        // reports this instead of letting the exception escape.
        var check = StartupToolGuard.Check(() => throw new System.ComponentModel.Win32Exception(5));

        Assert.True(check.EnumerationFailed);
        Assert.False(check.ShouldBlock);
    }
}
