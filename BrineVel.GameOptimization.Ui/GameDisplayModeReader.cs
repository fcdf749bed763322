using System.Globalization;

namespace BrineVel.GameOptimization;

public static class GameDisplayModeReader
{
    /// <summary>
    /// Reads a saved display mode preference: "0" fullscreen, "1" borderless, "2" windowed. "auto",
    /// or any other text, is null.
    /// </summary>
    public static int? ParsePreference(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var mode) && mode is >= 0 and <= 2
            ? mode
            : null;
}
