namespace BrineVel.Filters.Windows;

internal static class FilterFramePacing
{
    /// <summary>
    /// How long the render thread waits before retrying a present the swap chain refused: one
    /// refresh interval, rounded up. An unknown rate (zero, negative or not a number) counts as
    /// 60 Hz. Example: 144 Hz gives 7 ms, 60 Hz gives 17 ms.
    /// </summary>
    public static int RetryDelayMilliseconds(double refreshHz) =>
        Math.Max(1, (int)Math.Ceiling(1000.0 / (double.IsFinite(refreshHz) && refreshHz > 0 ? refreshHz : 60)));
}
