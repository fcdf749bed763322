namespace BrineVel.Platform.Windows;

public enum OverlayDisplayMode
{
    ProductName,
    PriceOnly,
    Diagnostic
}

public enum OverlayPriceTone
{
    Low,
    Medium,
    High,
    Premium
}

/// <summary>
/// What the overlay shows besides the names, and how far the cell prices are moved, in physical
/// pixels, from where the layout centres them.
/// </summary>
public sealed record OverlayPriceAppearance(
    bool ShowSingleCellPrice = false,
    bool ShowAmmoGroupPrice = false,
    bool ShowVisibleMinimum = true,
    bool ShowSafeBoxTotal = true,
    double HorizontalOffsetPx = 0,
    double VerticalOffsetPx = 0)
{
    private const double MaximumOffsetPx = 100;

    public static OverlayPriceAppearance Default { get; } = new();

    /// <summary>
    /// A non-finite offset becomes 0 and the others are held within ±100 px.
    /// </summary>
    public OverlayPriceAppearance Normalize() => this with
    {
        HorizontalOffsetPx = NormalizeOffset(HorizontalOffsetPx),
        VerticalOffsetPx = NormalizeOffset(VerticalOffsetPx)
    };

    private static double NormalizeOffset(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, -MaximumOffsetPx, MaximumOffsetPx) : 0;
}
