/*
 * Measure and arrange both call Columns, so the two passes agree on the column count. Arrange
 * reuses the DesiredSize heights that measure left behind, so it depends on measure having run for
 * the same children.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrineVel.App;

/// <summary>
/// Lays the economy cards out in equal columns, two side by side when the pane is wide enough and
/// one under another otherwise; each row is as tall as its tallest card.
/// </summary>
public sealed class EconomyCardPanel : Panel
{
    private const double MinimumCardWidth = 320, Gap = 10;

    /// <summary>
    /// Two columns need at least 2 × 320 + 10 = 650 px. An unbounded width gives one column, and so
    /// does a single child.
    /// </summary>
    private int Columns(double width) =>
        double.IsInfinity(width) || width < 2 * MinimumCardWidth + Gap ? 1 : Math.Min(2, Math.Max(1, InternalChildren.Count));

    protected override Size MeasureOverride(Size available)
    {
        int columns = Columns(available.Width);
        // For example, 700 px across two columns gives (700 − 10) / 2 = 345 px per card.
        double cardWidth = double.IsInfinity(available.Width) ? double.PositiveInfinity : (available.Width - Gap * (columns - 1)) / columns;
        double height = 0, widest = 0;
        for (int start = 0; start < InternalChildren.Count; start += columns)
        {
            double row = 0;
            for (int i = start; i < Math.Min(start + columns, InternalChildren.Count); i++)
            {
                InternalChildren[i].Measure(new Size(cardWidth, double.PositiveInfinity));
                row = Math.Max(row, InternalChildren[i].DesiredSize.Height);
                widest = Math.Max(widest, InternalChildren[i].DesiredSize.Width);
            }
            // The gap is added above every row but the first, so n rows get n − 1 gaps.
            height += row + (start > 0 ? Gap : 0);
        }
        // An unbounded width asks for the widest child; otherwise the panel takes the whole
        // offered width.
        return new Size(double.IsInfinity(available.Width) ? widest : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        int columns = Columns(final.Width);
        double cardWidth = (final.Width - Gap * (columns - 1)) / columns, top = 0;
        for (int start = 0; start < InternalChildren.Count; start += columns)
        {
            int end = Math.Min(start + columns, InternalChildren.Count);
            double row = 0;
            for (int i = start; i < end; i++) row = Math.Max(row, InternalChildren[i].DesiredSize.Height);
            for (int i = start; i < end; i++)
                InternalChildren[i].Arrange(new Rect((i - start) * (cardWidth + Gap), top, cardWidth, row));
            // Rows advance by their height plus the gap, the same spacing that measure counted.
            top += row + Gap;
        }
        return final;
    }
}
