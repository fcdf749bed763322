namespace BrineVel.Filters;

/// <summary>
/// The six colour-filter values, in the order the shader's constant buffer takes them.
/// Neutral leaves the picture unchanged.
/// </summary>
public sealed record FilterParameters(
    double Brightness,
    double Contrast,
    double Saturation,
    double Temperature,
    double Shadows,
    double Sharpness)
{
    public static FilterParameters Neutral { get; } = new(0, 1, 1, 0, 0, 0);

    public bool IsNeutral => this == Neutral;

    /// <summary>
    /// Clamps every value to the filter view's slider range; a non-finite value falls back to neutral.
    /// </summary>
    public FilterParameters Normalized() => new(
        Clamp(Brightness, -0.5, 0.5, Neutral.Brightness),
        Clamp(Contrast, 0.5, 1.5, Neutral.Contrast),
        Clamp(Saturation, 0, 2, Neutral.Saturation),
        Clamp(Temperature, -1, 1, Neutral.Temperature),
        Clamp(Shadows, 0, 1, Neutral.Shadows),
        Clamp(Sharpness, 0, 1, Neutral.Sharpness));

    private static double Clamp(double value, double minimum, double maximum, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;
}
