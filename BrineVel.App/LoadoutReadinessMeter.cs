using System.Windows;
using System.Windows.Media;

namespace BrineVel.App;

/// <summary>
/// A bar of the estimated readiness against the tier threshold: full once the threshold is
/// reached, green when it is and in the warning colour while it falls short.
/// </summary>
public sealed class LoadoutReadinessMeter(decimal readiness, decimal threshold) : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        double radius = ActualHeight / 2;
        dc.DrawRoundedRectangle(EconomyVisuals.Brush("#EDF3EF"), new Pen(EconomyVisuals.Border, 1), new Rect(0, 0, ActualWidth, ActualHeight), radius, radius);
        // A zero threshold counts as reached; otherwise the fill is the share of the threshold,
        // e.g. 375,000 of 500,000 fills three quarters.
        double share = threshold <= 0 ? 1 : (double)Math.Clamp(readiness / threshold, 0m, 1m);
        if (share > 0)
            dc.DrawRoundedRectangle(readiness >= threshold ? EconomyVisuals.Green : EconomyVisuals.Warning, null, new Rect(0, 0, ActualWidth * share, ActualHeight), radius, radius);
    }
}
