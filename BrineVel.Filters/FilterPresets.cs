namespace BrineVel.Filters;

/// <summary>
/// A named set of filter values. Built-in presets ship with the program; personal ones are saved
/// by the user and are the only ones that can be deleted.
/// </summary>
public sealed record FilterPreset(string Id, string Name, FilterParameters Parameters, bool IsBuiltIn);

public static class FilterPresets
{
    /// <summary>
    /// The presets listed before the personal ones. The first is neutral, so Reset can select it.
    /// </summary>
    public static IReadOnlyList<FilterPreset> BuiltIn { get; } =
    [
        new("builtin-original", "原始画面", FilterParameters.Neutral, true),
        new("builtin-clear", "清晰锐利", new(0.03, 1.1, 1.05, 0, 0.2, 0.5), true),
        new("builtin-shadows", "暗部提亮", new(0.08, 1.0, 1.0, 0, 0.6, 0.2), true),
        new("builtin-vivid", "鲜艳色彩", new(0, 1.15, 1.35, 0.05, 0.1, 0.3), true),
        new("builtin-night", "夜战", new(0.1, 1.05, 0.9, -0.15, 0.7, 0.25), true)
    ];

    /// <summary>
    /// Returns the name unchanged when no preset holds it (ignoring case); otherwise appends
    /// " (2)", " (3)" and so on.
    /// </summary>
    public static string UniqueName(string name, IEnumerable<FilterPreset> presets)
    {
        var existing = presets.Select(preset => preset.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(name)) return name;
        for (var index = 2; ; index++)
        {
            var suffix = $" ({index})";
            // The base name is cut so the result fits in 64 characters. With the suffix " (2)",
            // which is 4 characters, at most 60 characters of the name are kept.
            var candidate = name[..Math.Min(name.Length, 64 - suffix.Length)] + suffix;
            if (!existing.Contains(candidate)) return candidate;
        }
    }
}
