/*
 * Expects 1000 ms divided by the refresh rate, rounded up with a floor of 1 ms, and 17 ms when the
 * rate is zero or NaN.
 */
using BrineVel.Filters.Windows;

namespace BrineVel.Tests.Filters;

public sealed class FilterFramePacingTests
{
    [Theory]
    [InlineData(60, 17)]
    [InlineData(144, 7)]
    [InlineData(2000, 1)]
    [InlineData(0, 17)]
    [InlineData(double.NaN, 17)]
    public void PresentRetryWaitsOneRefreshIntervalRoundedUp(double refreshHz, int expected) =>
        Assert.Equal(expected, FilterFramePacing.RetryDelayMilliseconds(refreshHz));
}
