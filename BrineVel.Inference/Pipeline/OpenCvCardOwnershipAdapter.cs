/*
 * Groups full-frame card detections into lattice regions and passes them to the shared ownership
 * resolver. Detections are joined by a breadth-first search over CompatibleNeighbors at the
 * detected cell pitch. Each connected group becomes an InventoryRegion spanning its members, and
 * each member gets grid coordinates relative to that region's top-left. Occupancy comes from
 * EvidenceGatedUnknownCard when a frame is supplied. Resolver output is mapped back to owned
 * candidates by a bounds-derived id.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using BrineVel.Inference.Postprocessing;
using BrineVel.Recognition;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

internal static class OpenCvCardOwnershipAdapter
{
    /// <summary>
    /// With an empty pixel span the pixel check is skipped, so every proposal ends up Uncertain.
    /// </summary>
    public static SceneOwnershipResult Resolve(IReadOnlyList<YoloDetection> detections, OpenCvCardResult result) =>
        Resolve(detections, result, default, 0, 0, 0);
    public static SceneOwnershipResult Resolve(IReadOnlyList<YoloDetection> detections,
        OpenCvCardResult result, ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        // Detections and result.Cards must be index-aligned, and a count mismatch throws.
        if (detections.Count != result.Cards.Count)
            throw new InvalidOperationException("OpenCV current-frame evidence mismatch");
        var groups = new List<List<int>>();
        var seen = new HashSet<int>();
        // With no cell size the pitch is 1, so grid units become plain pixels.
        double pitch = result.Diagnostics.CellPixels ?? 1;
        // Indices are marked seen before they are queued, so each detection lands in exactly one
        // cluster.
        for (int i = 0; i < detections.Count; i++) if (seen.Add(i))
            {
                var cluster = new List<int>(); var queue = new Queue<int>(); queue.Enqueue(i);
                while (queue.TryDequeue(out var current))
                {
                    cluster.Add(current);
                    // Each candidate is tested against the member just dequeued, so a chain of
                    // compatible cards forms one cluster even when its ends are far apart.
                    for (int j = 0; j < detections.Count; j++) if (!seen.Contains(j) && OpenCvCardDetector.CompatibleNeighbors(ToRect(detections[current].Bounds),
                        ToRect(detections[j].Bounds), pitch)) { seen.Add(j); queue.Enqueue(j); }
                }
                groups.Add(cluster);
            }
        var regions = new List<InventoryRegion>(); var proposals = new List<ItemProposal>();
        var byId = new Dictionary<string, OwnedInventoryItem>(StringComparer.Ordinal);
        foreach (var cluster in groups)
        {
            var clusterBounds = cluster.Select(j => detections[j].Bounds).ToArray();
            float left = clusterBounds.Min(c => c.Left),top=clusterBounds.Min(c=>c.Top),right=clusterBounds.Max(c=>c.Right),bottom=clusterBounds.Max(c=>c.Bottom);
            var region = new InventoryRegion($"opencv-lattice:{regions.Count}", InventoryRegionKind.Unknown,
                new ItemBounds(left, top, right - left, bottom - top));
            regions.Add(region);
            foreach (var detection in cluster.Select(index => detections[index]))
            {
                // Detections with identical bounds get the same id, and then byId.Add throws.
                string id = $"opencv-card:{detection.Bounds.Left}:{detection.Bounds.Top}:{detection.Bounds.Right}:{detection.Bounds.Bottom}";
                // Column and row are rounded offsets from the region's top-left in pitch units,
                // and spans are at least 1. With pitch 50, a card at left 160 in a region starting
                // at 60 gets column 2.
                var evidence = new CandidateGenerationEvidence(id, id, detection.Bounds, InventoryCandidateOrigin.OpenCvCard,
                    (int)Math.Round((detection.Bounds.Left - left) / pitch), (int)Math.Round((detection.Bounds.Top - top) / pitch),
                    Math.Max(1, (int)Math.Round(detection.Bounds.Width / pitch)), Math.Max(1, (int)Math.Round(detection.Bounds.Height / pitch)),
                    ImmutableCollectionsMarshal.AsImmutableArray(Array.Empty<CandidateSpatialRelation>()));
                byId.Add(id, new(new PlayerInventoryCandidate(detection, evidence), region));
                // Without pixel evidence the card stays Uncertain.
                var safe = !pixels.IsEmpty && EvidenceGatedUnknownCard(pixels, width, height, stride, detection.Bounds);
                var occupancy = !safe ? ItemOccupancy.Uncertain : ItemOccupancy.Occupied;
                proposals.Add(new ItemProposal(id, region.Id, id, new ItemBounds(detection.Bounds.Left, detection.Bounds.Top,
                    detection.Bounds.Width, detection.Bounds.Height), occupancy, detection.Confidence, false));
            }
        }
        var ownership = ItemOwnershipResolver.Resolve(regions, proposals);
        // Only items the resolver keeps are returned, while every proposal is attached.
        return new SceneOwnershipResult("opencv-fullframe-card-lattices", ownership.Items.Select(a => byId[a.CandidateId]).ToImmutableArray(),
            ownership.Rejections) { Proposals = proposals.ToImmutableArray() };
    }

    private static Rect ToRect(DetectionBounds a) => new((int)a.Left, (int)a.Top, (int)a.Width, (int)a.Height);

    internal static bool EvidenceGatedUnknownCard(ReadOnlySpan<byte> pixels, int width, int height,
        int stride, DetectionBounds bounds)
    {
        // The outside samples need 3 pixels of margin left and right. Rows are clamped vertically
        // instead.
        if (bounds.Left < 3 || bounds.Right + 3 >= width ||
            bounds.Width < 24 || bounds.Height < 24) return false;
        int darkLeft = 0, darkRight = 0, red = 0, amber = 0;
        for (int row = 0; row < 16; row++)
        {
            // Sixteen row midpoints span 40% to 88% of the height. With top 0 and height 100, the
            // first row is y 41.
            int y = Math.Clamp((int)(bounds.Top + bounds.Height * (0.40 + 0.48 * (row + 0.5) / 16.0)),
                0, height - 1);
            for (int side = 0; side < 2; side++)
            {
                int x = Math.Clamp((int)(bounds.Left + bounds.Width * (side == 0 ? 0.10 : 0.90)),
                    0, width - 1), outsideX = side == 0 ? (int)bounds.Left - 3 : (int)bounds.Right + 3;
                // Pixels are 4 bytes wide, and only the first three channels are read.
                int i = y * stride + x * 4, j = y * stride + outsideX * 4;
                byte source = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2]));
                byte outside = Math.Max(pixels[j], Math.Max(pixels[j + 1], pixels[j + 2]));
                // A dark edge needs the inner pixel to be at least 6 levels dimmer and at most 70%
                // of the outside pixel. Outside 100 with inside 70 counts, but inside 71 does not.
                if (outside - source >= 6 && source <= outside * 0.7) { if (side == 0) darkLeft++; else darkRight++; }
            }
            for (int sample = 0; sample < 16; sample++)
            {
                int x = Math.Clamp((int)(bounds.Left + bounds.Width * (0.12 + 0.76 * (sample + 0.5) / 16.0)),
                    0, width - 1), i = y * stride + x * 4;
                byte maximum = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])),
                    minimum = Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2]));
                if (maximum >= 95) red++;
                if (maximum - minimum >= 25) amber++;
            }
        }
        // Each edge must be dark on at least 12 of the 16 rows. The colour limits are 15% and 18%
        // of the 256 interior samples.
        return darkLeft >= 12 && darkRight >= 12 && red < 38.4 && amber < 46.08;
    }
}
