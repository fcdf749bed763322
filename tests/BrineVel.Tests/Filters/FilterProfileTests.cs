/*
 * Checks FilterProfileStore saving and loading user presets and last parameters, importing files
 * with duplicate handling and size limits, FilterParameters clamping, and the game-process check
 * on CaptureTarget.
 */
using BrineVel.Filters;

namespace BrineVel.Tests.Filters;

public sealed class FilterProfileTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brinevel-filters-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static FilterPreset Preset(string id, string name, double contrast) =>
        new(id, name, FilterParameters.Neutral with { Contrast = contrast }, false);

    [Fact]
    public void SavedProfileLoadsBackAndMissingFileLoadsEmpty()
    {
        var store = new FilterProfileStore(Path.Combine(_root, "filters", "profiles.json"));
        // A missing file loads as an empty document.
        Assert.Empty(store.Load().UserPresets);

        var last = new FilterParameters(0.1, 1.2, 0.8, -0.3, 0.4, 0.5);
        store.Save(new FilterProfileDocument([Preset("user-a", "夜战", 1.3)], last));
        var loaded = store.Load();

        Assert.Equal([Preset("user-a", "夜战", 1.3)], loaded.UserPresets);
        Assert.Equal(last, loaded.LastParameters);
    }

    [Fact]
    public void ImportSkipsOwnedPresetsAndRenamesClashes()
    {
        var file = Path.Combine(_root, "export.json");
        var current = new FilterProfileDocument([Preset("user-a", "夜战", 1.3)], FilterParameters.Neutral);
        // The file repeats the owned preset exactly, reuses its id with contrast 1.4, and adds a
        // preset with contrast 9. Import skips the exact copy, renames the clash to 夜战 (2) with a
        // new id, clamps contrast 9 to 1.5, and replaces the current last parameters with those
        // from the file.
        new FilterProfileStore(file).Save(new FilterProfileDocument(
            [Preset("user-a", "夜战", 1.3), Preset("user-a", "夜战", 1.4), Preset("user-b", "清晰", 9)],
            FilterParameters.Neutral with { Brightness = 0.2 }));

        var merged = FilterProfileStore.Import(file, current, out var added);

        Assert.Equal(2, added);
        Assert.Equal(["夜战", "夜战 (2)", "清晰"], merged.UserPresets.Select(preset => preset.Name));
        Assert.Equal(3, merged.UserPresets.Select(preset => preset.Id).Distinct().Count());
        Assert.Equal(1.5, merged.UserPresets[2].Parameters.Contrast);
        Assert.Equal(0.2, merged.LastParameters.Brightness);
    }

    [Theory]
    [InlineData("{")]
    [InlineData("""{"userPresets":[{"id":"x","parameters":{"brightness":0,"contrast":1,"saturation":1,"temperature":0,"shadows":0,"sharpness":0}}]}""")]
    [InlineData("oversized")]
    public void ImportRefusesMalformedOrOversizedFiles(string content)
    {
        var file = Path.Combine(_root, "import.json");
        File.WriteAllText(file, content == "oversized" ? "{\"userPresets\":[]}" + new string(' ', 1_048_576) : content);

        Assert.Throws<FilterProfileException>(() => FilterProfileStore.Import(file, new FilterProfileDocument(), out _));
    }

    [Fact]
    public void ImportRefusesMoreThanOneHundredPersonalPresets()
    {
        var file = Path.Combine(_root, "many.json");
        // 101 presets is one more than the limit of 100.
        new FilterProfileStore(file).Save(new FilterProfileDocument(
            Enumerable.Range(0, 101).Select(index => Preset($"user-{index}", $"方案{index}", 1)).ToArray(),
            FilterParameters.Neutral));

        Assert.Throws<FilterProfileException>(() => FilterProfileStore.Import(file, new FilterProfileDocument(), out _));
    }

    [Fact]
    public void NormalizedClampsToTheSliderRangesAndResetsNonFiniteValues()
    {
        // Out-of-range values are clamped, for example 2 to 0.5 and -5 to -1, while NaN and
        // infinity reset to the neutral value of their slot.
        var normalized = new FilterParameters(2, 0.1, double.NaN, -5, double.PositiveInfinity, 0.5).Normalized();

        Assert.Equal(new FilterParameters(0.5, 0.5, 1, -1, 0, 0.5), normalized);
        Assert.False(normalized.IsNeutral);
        // The values 0, 1, 1, 0, 0, 0 are the neutral set and stay neutral after normalizing.
        Assert.True(new FilterParameters(0, 1, 1, 0, 0, 0).Normalized().IsNeutral);
    }

    [Theory]
    [InlineData("DeltaForceClient-Win64-Shipping", true)]
    [InlineData("D:/Games/Delta Force/deltaforce.exe", true)]
    [InlineData("DeltaForceLauncher", false)]
    [InlineData("", false)]
    public void DeltaForceGameIsRecognisedByExactProcessName(string processName, bool expected) =>
        Assert.Equal(expected, new CaptureTarget(1, "三角洲行动", processName).IsDeltaForceGame);
}
