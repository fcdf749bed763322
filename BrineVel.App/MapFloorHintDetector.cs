/*
 * Loads grayscale label templates from embedded resources and looks for each one in a fixed
 * right-edge band of a grayscale game frame, using normalized template matching at three scales.
 * Detect calls Measure and accepts at most one building label and at most one floor label. It
 * sends the result through a time-based evidence gate that persists across calls, so a returned
 * hint can be marked confirmed or held while its label briefly vanishes. Reset clears that gate.
 * The static Resolve and Supports methods map a hint onto catalog views of the current map and
 * mode.
 */
using System.Reflection;
using BrineVel.App.MapTracking;
using OpenCvSharp;

namespace BrineVel.App;

/// <summary>
/// Floor is 0 whenever Building is Surface; Confirmed and TemporarilyMissing are copied from the
/// gate's evidence in Observe.
/// </summary>
internal sealed record MapFloorHint(MapBuildingHint Building, int Floor, bool Confirmed = false)
{
    internal bool TemporarilyMissing { get; init; }
}

internal sealed class MapFloorHintDetector : IDisposable
{
    /// <summary>
    /// Falls back to default when the gate currently holds no evidence.
    /// </summary>
    internal DateTimeOffset EvidenceAt => presence.Current?.EvidenceAt ?? default;
    private sealed record Hint(string Name, Mat Image, Mat Mask);
    private readonly List<Hint> hints = [];
    private readonly MapEvidenceGate<MapFloorHint> presence = new(TimeSpan.FromMilliseconds(900));
    internal MapFloorHintDetector()
    {
        // Six az3 templates are followed by four prison templates that reuse the names Floor1 to
        // Floor4, so Floor1 to Floor3 each appear twice; Measure keeps the better score per name.
        foreach (var (name, resource) in new[]
        {
            ("Reactor", "BrineVel.Az3Reactor.png"), ("Science", "BrineVel.Az3Science.png"),
            ("Surface", "BrineVel.Az3Surface.png"), ("Floor1", "BrineVel.Az3Floor1.png"),
            ("Floor2", "BrineVel.Az3Floor2.png"), ("Floor3", "BrineVel.Az3Floor3.png")
        }.Concat(Enumerable.Range(1, 4).Select(n => ($"Floor{n}", $"BrineVel.PrisonFloor{n}.png"))))
        {
            using var resource_stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!;
            using var copy = new MemoryStream();
            resource_stream.CopyTo(copy);
            var image = Cv2.ImDecode(copy.ToArray(), ImreadModes.Grayscale);
            Cv2.MinMaxLoc(image, out double minimum, out double maximum);
            var mask = new Mat();
            // Marks pixels in the top 28% of the template's range, e.g. min 20 and max 220 give a
            // threshold of 20 + 200 × 0.72 = 164.
            Cv2.Threshold(image, mask, minimum + ((maximum - minimum) * 0.72), 255, ThresholdTypes.Binary);
            hints.Add(new Hint(name, image, mask));
        }
    }

    /// <summary>
    /// Returns one (score, glyph brightness, glyph-minus-patch contrast) entry per distinct
    /// template name; every name is always present, so Detect can index without checks.
    /// </summary>
    internal Dictionary<string, (double Score, double Brightness, double Contrast)> Measure(Mat gray)
    {
        var result = new Dictionary<string, (double Score, double Brightness, double Contrast)>();
        foreach (var candidate in hints)
        {
            var right = candidate.Name.StartsWith("Floor", StringComparison.Ordinal);
            // Floor labels use a narrow band from 96% of the width, 30% down and 35% tall;
            // building labels use 92%, 12% and 17%. On 2560×1440 a floor band is x=2457, y=432,
            // 103×504.
            var x = (int)(gray.Width * (right ? 0.96 : 0.92));
            var y = (int)(gray.Height * (right ? 0.30 : 0.12));
            var band = new Rect(x, y, gray.Width - x, (int)(gray.Height * (right ? 0.35 : 0.17)));
            using var surface = new Mat(gray, band);
            var best = (Score: -1.0, Bright: 0.0, Contrast: 0.0);
            foreach (var zoom in new[] { 1d, 0.95, 1.05 })
            {
                // Templates are authored for a 1440-pixel-tall frame, so a 1080 frame gives 0.75,
                // or 0.7125 at the 0.95 zoom.
                var scale = gray.Height / 1440d * zoom;
                using var resized = new Mat();
                Cv2.Resize(candidate.Image, resized, default, scale, scale, InterpolationFlags.Linear);
                Cv2.MinMaxLoc(resized, out double local_min, out double local_max);
                using var local = new Mat();
                // The glyph mask keeps only the brightest pixels: the top 15% of the range for
                // floors and the top 28% for buildings.
                Cv2.Threshold(resized, local, local_min + ((local_max - local_min) * (right ? 0.85 : 0.72)), 255, ThresholdTypes.Binary);
                // MatchTemplate needs the template to fit inside the band; if every zoom is
                // skipped, best stays at score -1, which Present rejects.
                if (resized.Width >= surface.Width || resized.Height >= surface.Height) continue;
                using var response = new Mat();
                Cv2.MatchTemplate(surface, resized, response, TemplateMatchModes.CCoeffNormed);
                Cv2.MinMaxLoc(response, out _, out var score, out _, out var location);
                using var matched = new Mat(surface, new Rect(location, resized.Size()));
                // Brightness is the frame mean under the glyph mask; contrast subtracts the whole
                // patch mean, e.g. glyph 200 over patch 120 gives 80.
                var bright = Cv2.Mean(matched, local).Val0;
                var contrast = bright - Cv2.Mean(matched).Val0;
                if (score > best.Score) best = (score, bright, contrast);
                // A near-perfect match makes the remaining zooms unnecessary.
                if (score >= 0.97) break;
            }
            if (!result.TryGetValue(candidate.Name, out var previous) || best.Score > previous.Score)
                result[candidate.Name] = best;
        }
        return result;
    }

    internal MapFloorHint? Detect(Mat gray, DateTimeOffset at)
    {
        var scores = Measure(gray);
        // A label counts only if it matches well and is both bright and clearly brighter than its
        // surroundings.
        static bool Present((double Score, double Brightness, double Contrast) value) =>
            value.Score >= 0.86 && value.Brightness >= 155 && value.Contrast >= 60;
        var buildings = new[] { "Reactor", "Science", "Surface" }.Where(name => Present(scores[name])).ToArray();
        var floors = new[] { 1, 2, 3, 4 }.Where(n => Present(scores["Floor" + n])).ToArray();
        // Two buildings or two floor labels at once are ambiguous, so the gate's history is
        // dropped.
        if (buildings.Length > 1 || floors.Length > 1) { Reset(); return null; }
        MapFloorHint? label;
        if (buildings.Length == 0 || buildings[0] != "Surface")
        {
            // Without a Surface label, a usable hint needs exactly one floor; otherwise this frame
            // reports absence to the gate.
            if (floors.Length != 1)
            {
                // Preserve an established building while a cross-fade temporarily hides the index.
                if (buildings.Length == 1 && presence.Current is { } current && current.Value.Building.ToString() != buildings[0]) Reset();
                return Observe(null, at);
            }
        }
        // Enum.Parse relies on MapBuildingHint having members named exactly like the building
        // template names. Example: Science with floor 2 gives (Science, 2); no building with floor
        // 3 gives (Unspecified, 3).
        var building = buildings.Length == 0 ? MapBuildingHint.Unspecified : Enum.Parse<MapBuildingHint>(buildings[0]);
        label = new(building, building == MapBuildingHint.Surface ? 0 : floors[0]);
        return Observe(label, at);
    }

    /// <summary>
    /// Passes the frame's hint or absence to the gate and returns null until the gate yields
    /// evidence.
    /// </summary>
    private MapFloorHint? Observe(MapFloorHint? hint, DateTimeOffset at)
    {
        var evidence = presence.Observe(hint, at);
        return evidence is null ? null : evidence.Value with { Confirmed = evidence.Confirmed, TemporarilyMissing = evidence.Holding };
    }

    internal void Reset() => presence.Reset();

    /// <summary>
    /// Maps a hint to a view id in the current map and mode, considering only views that have an
    /// image.
    /// </summary>
    internal static string? Resolve(MapFloorHint hint, MapCatalog catalog, MapCatalogView current)
    {
        if (current.MapId != "az3")
        {
            // A hint cannot switch maps; other maps resolve through the catalog's own floor names.
            var floorIds = catalog.Views
                .Where(v => v.MapId == current.MapId && v.Mode == current.Mode && v.Image is not null &&
                    (hint.Floor != 0
                        ? v.Floor == $"{hint.Floor}F" || v.Floor.EndsWith($" {hint.Floor}F", StringComparison.Ordinal)
                        : v.Floor == "地表"))
                .ToArray();
            // For other maps, floor n matches a floor name of "nF" or one ending in " nF", and
            // floor 0 matches the surface string; the result is returned only when exactly one
            // view matches.
            return floorIds.Length == 1 ? floorIds[0].Id : null;
        }
        // On az3, Reactor and Science combine a building prefix with the floor, Surface uses the
        // surface string, and the first matching view wins.
        if (hint.Building == MapBuildingHint.Unspecified) return null;
        var floor = hint.Building switch
        {
            MapBuildingHint.Reactor => $"RBMK反应堆 {hint.Floor}F",
            MapBuildingHint.Science => $"老科学院 {hint.Floor}F",
            _ => "地表"
        };
        return catalog.Views.FirstOrDefault(v => v.MapId == current.MapId && v.Mode == current.Mode && v.Floor == floor && v.Image is not null)?.Id;
    }

    /// <summary>
    /// True when the current map and mode have an imaged view whose floor is "1F" or ends with "
    /// 1F".
    /// </summary>
    internal static bool Supports(MapCatalog catalog, MapCatalogView current) => catalog.Views.Any(v => v.MapId == current.MapId && v.Mode == current.Mode &&
        v.Image is not null && (v.Floor == "1F" || v.Floor.EndsWith(" 1F", StringComparison.Ordinal)));

    public void Dispose()
    {
        foreach (var hint in hints) { hint.Image.Dispose(); hint.Mask.Dispose(); }
    }

}
