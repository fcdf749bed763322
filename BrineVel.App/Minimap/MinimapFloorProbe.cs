using BrineVel.App.MapTracking;
using OpenCvSharp;
using OpenCvSharp.Features2D;

namespace BrineVel.App.Minimap;

internal sealed record MinimapFloorComparison(bool Ready, string? ViewId);

/// <summary>
/// Compares a 350x350 minimap crop against every floor of the current map and mode. Trackers are
/// prepared on the first comparison, on the caller's worker thread.
/// </summary>
internal sealed class MinimapFloorProbe : IDisposable
{
    private readonly string directory;
    private readonly MapCatalog catalog;
    private readonly MapCatalogView[] views;
    private readonly SIFT sift = SIFT.Create(25_000, 3, 0.015, 10, 1.6);
    private readonly List<(MapCatalogView View, MinimapTracker Tracker, bool Building)> floors = [];
    private bool disposed;

    /// <summary>
    /// The floors worth comparing: trackable views sharing the map and mode. A single floor leaves
    /// nothing to choose, so it gives none.
    /// </summary>
    internal static MapCatalogView[] Eligible(MapCatalog catalog, MapCatalogView view)
    {
        var views = catalog.Views.Where(v => v.MapId == view.MapId && v.Mode == view.Mode && MinimapSession.Supports(v)).ToArray();
        return views.Length >= 2 ? views : [];
    }

    internal MinimapFloorProbe(string directory, MapCatalog catalog, MapCatalogView view)
    {
        this.directory = directory;
        this.catalog = catalog;
        views = Eligible(catalog, view);
    }

    /// <summary>
    /// Not ready while the minimap rim is not visible. Otherwise the one floor with high-confidence
    /// evidence, or null when none or several have it.
    /// </summary>
    internal MinimapFloorComparison Compare(Mat image, string currentViewId, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Prepare(cancellation);
        using var gray = MinimapTracker.Gray(image);
        if (!MinimapTracker.RimVisible(gray)) return new(false, null);
        using var mask = MinimapTracker.TerrainMask(image);
        using var descriptors = new Mat();
        sift.DetectAndCompute(gray, mask, out var observed, descriptors);
        var strong = floors.Where(f =>
        {
            cancellation.ThrowIfCancellationRequested();
            return f.Tracker.FloorEvidence(gray, observed, descriptors, f.Building).HighConfidence;
        }).Select(f => f.View.Id).ToArray();
        return new(true, strong.Length == 1 ? strong[0] : null);
    }

    private void Prepare(CancellationToken cancellation)
    {
        if (floors.Count == views.Length) return;
        foreach (var view in views.Skip(floors.Count))
        {
            cancellation.ThrowIfCancellationRequested();
            MapCatalog.LoadImage(directory, view);
            using var image = Cv2.ImRead(MapCatalog.ResolveImagePath(directory, view.Image!), ImreadModes.Color);
            if (image.Empty()) throw new InvalidDataException("地图图像无法解码。");
            var region = MapTrackingEngine.BuildingRegion(catalog, view);
            floors.Add((view, new MinimapTracker(image, region), region is not null));
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var floor in floors) floor.Tracker.Dispose();
        sift.Dispose();
    }
}
