/*
 * Gives each detected item image in a scene a key that stays stable from frame to frame, so a
 * reading or shown quantity stays attached to the same item. Observe first compares each current
 * image with the image stored at the same surface. It then looks for one-to-one pairs moved by at
 * most one unit and for a single vertical shift shared by a region; in text-only mode it takes
 * verified relocations from the caller instead. Matched items keep their earlier key with updated
 * bounds, all others get a fresh key, and the previous-frame map is replaced on each call.
 */
using System.Security.Cryptography;
using BrineVel.Recognition;

namespace BrineVel.Inference.Pipeline;

internal sealed class CurrentItemObservationTracker
{
    /// <summary>
    /// Observe throws before touching any state when more images than this arrive.
    /// </summary>
    private const int MaximumItemDetections = 192;
    private const int ViewportMotionFusionDeltas = 2;
    private const int FullPageSearchDeltas = 6;
    private const int SceneObservationRetention = 16;
    private long observationSequence;
    private readonly bool textEvidenceOnly; // Text providers reject and verify the bounded current pairing; pixels cannot retarget them safely.
    /// <summary>
    /// Maps each key that the last Observe moved to new bounds to the key it had in the previous
    /// frame; replaced on every Observe and emptied by Clear.
    /// </summary>
    public IReadOnlyDictionary<ItemObservationKey, ItemObservationKey> Relocations { get; private set; }
        = new Dictionary<ItemObservationKey, ItemObservationKey>();

    /// <summary>
    /// A position on screen; its value equality makes it the lookup key between frames.
    /// </summary>
    private readonly record struct Surface(string Scene, string Region, ItemBounds Bounds);
    /// <summary>
    /// The key handed out for an item together with the image it was first seen with; matches and
    /// relocations keep this reference, so later frames are compared against it rather than against
    /// the latest image.
    /// </summary>
    private sealed record Observation(ItemObservationKey Key, BgraImage Reference);

    /// <summary>
    /// Previous frame's observations by surface; Observe builds a new map and swaps it in at the
    /// end, so surfaces absent from the current frame are forgotten.
    /// </summary>
    private Dictionary<Surface, Observation> observations = [];
    /// <summary>
    /// Last confirmed quantity per key, written by ResolveDisplayQuantity and pruned by Observe.
    /// </summary>
    private Dictionary<ItemObservationKey, int> displayQuantities = [];

    public CurrentItemObservationTracker(bool textEvidenceOnly = false)
    {
        this.textEvidenceOnly = textEvidenceOnly;
    }

    public ItemObservationKey[] Observe(
        string scene,
        IReadOnlyList<(string Region, ItemBounds Bounds, BgraImage Image)> images,
        IReadOnlyDictionary<ItemObservationKey, ItemObservationKey>? verifiedItemRelocations = null)
    {
        if (images.Count > MaximumItemDetections)
        {
            throw new InvalidOperationException("当前物品数量超过诊断/缓存容量。");
        }

        Dictionary<Surface, Observation> nextObservations = new(images.Count);
        ItemObservationKey[] keys = new ItemObservationKey[images.Count];
        // Surfaces whose stored image still matches in place keep their key unchanged and are left
        // out of every relocation search, both as candidates and as owners.
        HashSet<Surface> exactSurface = [];
        foreach ((string region, ItemBounds bounds, BgraImage image) in images)
        {
            var surface = new Surface(scene, region, bounds);
            if (observations.TryGetValue(surface, out Observation? exactObservation)
                && AreSameTransientItem(exactObservation.Reference, image, textEvidenceOnly))
            {
                exactSurface.Add(surface);
            }
        }
        Dictionary<Surface, Surface> viewportRelocations = textEvidenceOnly
            ? []
            : FindViewportRelocations(scene, images, exactSurface);
        // Surfaces already claimed in place or by viewport motion are kept out of the
        // vertical-shift search, so no surface lands in both maps and the Add below cannot meet a
        // duplicate key.
        var relocationKeys = new HashSet<Surface>(exactSurface);
        relocationKeys.UnionWith(viewportRelocations.Keys);
        relocationKeys.UnionWith(viewportRelocations.Values);
        // In text-only mode the caller's verified key pairs become surface pairs and no pixel
        // search runs; viewportRelocations is then empty.
        Dictionary<Surface, Surface> relocations = textEvidenceOnly
            ? (verifiedItemRelocations ?? new Dictionary<ItemObservationKey, ItemObservationKey>())
                    .ToDictionary(relocation => new Surface(relocation.Key.SceneId, relocation.Key.RegionId, relocation.Key.Bounds),
                        relocation => new Surface(relocation.Value.SceneId, relocation.Value.RegionId, relocation.Value.Bounds))
            : FindCurrentItemRelocations(scene, images, relocationKeys);
        foreach (var relocation in viewportRelocations)
        {
            relocations.Add(relocation.Key, relocation.Value);
        }
        var relocatedItems = new Dictionary<ItemObservationKey, ItemObservationKey>();
        for (int i = 0; i < images.Count; i++)
        {
            (string region, ItemBounds bounds, BgraImage image) = images[i];
            var surface = new Surface(scene, region, bounds);
            Observation? observation;
            observations.TryGetValue(surface, out observation);
            bool relocated = false;

            // 视口平移处比较也必须受物品内容支持。没有一对一的当前/历史
            // 矛盾匹配时，一个整体动画滚动的空白格绝不会被贴到另一格上。
            // 新空白格之后仍会得到一个普通的临时区域键。
            if (!exactSurface.Contains(surface)
                && relocations.TryGetValue(surface, out Surface previousSurface)
                && observations.TryGetValue(previousSurface, out Observation? previous))
            {
                // The confirming check follows the source of the pair: text-only mode uses the
                // strict comparison, viewport pairs the offset-tolerant one they were found with,
                // and vertical-shift pairs must pass both.
                bool matched = textEvidenceOnly
                    ? AreSameTransientItem(previous.Reference, image, true)
                    : viewportRelocations.ContainsKey(surface)
                        ? AreSameTransientItem(previous.Reference, image, false)
                        : AreSameTransientItem(previous.Reference, image);
                if (matched)
                {
                    // The earlier key keeps its scene, region and fingerprint part and only takes
                    // the new bounds; the stored reference image is carried over unchanged.
                    observation = previous with
                    {
                        Key = previous.Key with { Bounds = bounds },
                    };
                    relocatedItems.Add(observation.Key, previous.Key);
                    relocated = true;
                }
            }

            if (!relocated && !exactSurface.Contains(surface))
            {
                // A fresh key is the SHA-256 of the pixels plus an ever-increasing sequence
                // number, so an item whose surface failed to match gets a key unlike any earlier
                // one even when its pixels are identical.
                string fingerprint = Convert.ToHexString(SHA256.HashData(image.Pixels));
                observation = new Observation(
                    new ItemObservationKey(scene, region, bounds,
                        $"{fingerprint}:{++observationSequence}"),
                    image);
            }

            // observation is non-null here: exact surfaces found it at this surface, relocations
            // replaced it, and the rest built a new one. A surface listed twice in images makes
            // this Add throw.
            nextObservations.Add(surface, observation!);
            keys[i] = observation!.Key;
        }

        observations = nextObservations;
        Relocations = relocatedItems;
        // Shown quantities follow their item to its new key and are dropped with keys that left.
        displayQuantities = keys
            .Select(key => (Key: key, Previous: relocatedItems.GetValueOrDefault(key, key)))
            .Where(item => displayQuantities.ContainsKey(item.Previous))
            .ToDictionary(item => item.Key, item => displayQuantities[item.Previous]);
        return keys;
    }

    /// <summary>
    /// A confirmed reading is remembered for the key; while a retry has no reading yet, the last
    /// confirmed value of the same observation stays shown.
    /// </summary>
    public int? ResolveDisplayQuantity(ItemObservationKey key, int? quantity)
    {
        if (quantity is { } value)
        {
            displayQuantities[key] = value;
            return value;
        }
        // A key never given a value, or dropped by Observe or Clear, yields null.
        return displayQuantities.TryGetValue(key, out var shown) ? shown : null;
    }

    public void Clear()
    {
        // observationSequence is left as is, so keys issued after Clear still never repeat earlier
        // ones.
        observations.Clear();
        displayQuantities.Clear();
        Relocations = new Dictionary<ItemObservationKey, ItemObservationKey>();
    }

    /// <summary>
    /// Pairs each unmatched current surface with an unmatched previous surface of the same scene,
    /// region and size whose Left and Top each differ by at most one unit, whose bounds are not
    /// identical, and whose image passes the offset-tolerant comparison.
    /// </summary>
    private Dictionary<Surface, Surface> FindViewportRelocations(
        string scene,
        IReadOnlyList<(string Region, ItemBounds Bounds, BgraImage Image)> images,
        HashSet<Surface> exactSurface)
    {
        var candidateOwners = new List<(Surface Candidate, Surface Owner)>();
        foreach ((string region, ItemBounds bounds, BgraImage image) in images)
        {
            var candidate = new Surface(scene, region, bounds);
            if (exactSurface.Contains(candidate))
            {
                continue;
            }

            foreach ((Surface owner, Observation previous) in observations)
            {
                if (owner.Scene != scene || owner.Region != region
                    || exactSurface.Contains(owner)
                    || owner.Bounds == bounds)
                {
                    continue;
                }

                if (owner.Bounds.Width != bounds.Width
                    || owner.Bounds.Height != bounds.Height
                    || Math.Abs(owner.Bounds.Left - bounds.Left) > 1d
                    || Math.Abs(owner.Bounds.Top - bounds.Top) > 1d
                    || !AreSameTransientItem(previous.Reference, image, false))
                {
                    continue;
                }

                candidateOwners.Add((candidate, owner));
            }
        }

        // Only one-to-one pairs survive. If two previous surfaces both match one current surface,
        // or one previous surface matches two current ones, every pair involved is dropped rather
        // than guessed.
        Dictionary<Surface, int> currentCounts = candidateOwners
            .GroupBy(pair => pair.Candidate)
            .ToDictionary(group => group.Key, group => group.Count());
        Dictionary<Surface, int> previousCounts = candidateOwners
            .GroupBy(pair => pair.Owner)
            .ToDictionary(group => group.Key, group => group.Count());
        return candidateOwners
            .Where(pair => currentCounts[pair.Candidate] == 1 && previousCounts[pair.Owner] == 1)
            .ToDictionary(pair => pair.Candidate, pair => pair.Owner);
    }

    /// <summary>
    /// Looks for whole-region vertical scrolling: a candidate pairs with a previous surface in the
    /// same region that has the same Left, Width and Height but a different Top, and whose image
    /// passes both the offset-tolerant and strict comparisons.
    /// </summary>
    private Dictionary<Surface, Surface> FindCurrentItemRelocations(
        string scene,
        IReadOnlyList<(string Region, ItemBounds Bounds, BgraImage Image)> images,
        HashSet<Surface> exactSurface)
    {
        var candidates = new List<(Surface Candidate, Surface Owner)>();
        foreach ((string region, ItemBounds bounds, BgraImage image) in images)
        {
            var candidate = new Surface(scene, region, bounds);
            if (exactSurface.Contains(candidate))
            {
                continue;
            }

            foreach ((Surface owner, Observation previous) in observations)
            {
                if (owner.Scene != scene || owner.Region != region
                    || exactSurface.Contains(owner))
                {
                    continue;
                }

                if (owner.Bounds.Left != bounds.Left || owner.Bounds.Top == bounds.Top
                    || owner.Bounds.Width != bounds.Width
                    || owner.Bounds.Height != bounds.Height
                    || !AreSameTransientItem(previous.Reference, image))
                {
                    continue;
                }

                candidates.Add((candidate, owner));
            }
        }

        var currentCounts = candidates.GroupBy(pair => pair.Candidate)
            .ToDictionary(group => group.Key, group => group.Count());
        var previousCounts = candidates.GroupBy(pair => pair.Owner)
            .ToDictionary(group => group.Key, group => group.Count());

        // A region moves only when exactly one vertical shift is supported by at
        // least three unambiguous items spread over several columns and rows.
        var relocations = new Dictionary<Surface, Surface>();
        foreach (var regionGroup in candidates.GroupBy(pair => pair.Candidate.Region))
        {
            var consistentShifts = regionGroup
                .GroupBy(pair => pair.Candidate.Bounds.Top - pair.Owner.Bounds.Top)
                .Where(shift =>
                {
                    var unique = shift
                        .Where(pair => currentCounts[pair.Candidate] == 1 && previousCounts[pair.Owner] == 1)
                        .ToArray();
                    // For example, pairs at Lefts 0 and 50 and Tops 100 and 140, all shifted by
                    // -40, qualify with three unique pairs; two pairs, or three pairs in one
                    // column, do not.
                    return unique.Length >= 3
                        && unique.Select(pair => pair.Candidate.Bounds.Left).Distinct().Count() >= 2
                        && unique.Select(pair => pair.Candidate.Bounds.Top).Distinct().Count() >= 2;
                })
                .ToArray();
            // If two shifts both qualify, the region gets no relocations. Within one shift a
            // candidate fixes its owner, since Left and size are equal and Top differs by the
            // shift, so this Add cannot collide; pairs that were ambiguous in the vote are still
            // added.
            if (consistentShifts.Length == 1)
            {
                foreach ((Surface candidate, Surface owner) in consistentShifts[0])
                {
                    relocations.Add(candidate, owner);
                }
            }
        }

        return relocations;
    }

    /// <summary>
    /// Combined test used for vertical-shift pairs: the image must pass both the
    /// brightness-tolerant and the strict comparison.
    /// </summary>
    private static bool AreSameTransientItem(BgraImage reference, BgraImage current)
    {
        return AreSameTransientItem(reference, current, false)
            && AreSameTransientItem(reference, current, true);
    }

    /// <summary>
    /// Compares the B, G and R bytes of two same-sized images, skipping alpha. A pixel differs when
    /// any channel is off by more than 2 after removing the shared offset, and the images match
    /// while the differing pixels stay within the limit.
    /// </summary>
    private static bool AreSameTransientItem(BgraImage reference, BgraImage current, bool strict)
    {
        if (reference.Width != current.Width || reference.Height != current.Height)
        {
            return false;
        }

        // Only the loose mode subtracts a common brightness offset; the strict mode compares raw
        // values and fails at once on any channel off by more than 16.
        int offset = strict ? 0 : MedianChannelOffset(reference, current);
        int differing = 0;
        int compared = 0;
        // The early exit uses the full pixel count, while the final limit uses the pixels actually
        // compared; for a strict 40x40 image the early limit is 3 but the final one is max(2,
        // 950/500) = 2.
        int earlyLimit = strict
            ? Math.Max(2, current.Width * current.Height / 500)
            : Math.Max(4, current.Width * current.Height / 200);
        for (int y = 0; y < current.Height; y++)
        {
            for (int column = 0; column < current.Width * 4; column += 4)
            {
                int x = column / 4;
                // Strict mode skips rows from 42% to 62% of the height entirely and, below that,
                // the left 55% of each row. On 40x40, rows 17-24 are skipped and rows 25-39
                // compare only x 22-39, leaving 17*40 + 15*18 = 950 pixels.
                if (strict
                    && y >= current.Height * 0.42
                    && (y < current.Height * 0.62 || x < current.Width * 0.55))
                {
                    continue;
                }

                compared++;
                // column is a byte offset within the row (4 bytes per pixel) and Stride is bytes
                // per row, so each image is indexed with its own stride.
                int referenceIndex = y * reference.Stride + column;
                int currentIndex = y * current.Stride + column;
                bool differs = false;
                for (int channel = 0; channel < 3; channel++)
                {
                    int delta = Math.Abs(current.Pixels[currentIndex + channel]
                        - reference.Pixels[referenceIndex + channel] - offset);
                    if (strict && delta > 16)
                    {
                        return false;
                    }
                    if (delta > 2)
                    {
                        differs = true;
                    }
                }

                if (differs && ++differing > earlyLimit)
                {
                    return false;
                }
            }
        }

        // For a loose 40x40 comparison, compared is 1600, so up to max(4, 1600/200) = 8 differing
        // pixels are allowed.
        int limit = strict ? Math.Max(2, compared / 500) : Math.Max(4, compared / 200);
        return differing <= limit;
    }

    /// <summary>
    /// Estimates a uniform per-channel shift between two same-sized images. It samples an 8x8 grid
    /// that includes the edge rows and columns, giving 192 signed differences.
    /// </summary>
    private static int MedianChannelOffset(BgraImage reference, BgraImage current)
    {
        Span<int> samples = stackalloc int[8 * 8 * 3];
        int count = 0;
        for (int row = 0; row < 8; row++)
        {
            for (int column = 0; column < 8; column++)
            {
                int x = column * (current.Width - 1) / 7;
                int y = row * (current.Height - 1) / 7;
                for (int channel = 0; channel < 3; channel++)
                {
                    samples[count++] = current.Pixels[y * current.Stride + x * 4 + channel]
                        - reference.Pixels[y * reference.Stride + x * 4 + channel];
                }
            }
        }

        samples.Sort();
        // Index 96 of the sorted 192 values serves as the median, and a magnitude above 6 counts
        // as no offset. A frame brightened by 4 everywhere is compared with 4 subtracted, while
        // one brightened by 10 is compared raw.
        int median = samples[samples.Length / 2];
        return Math.Abs(median) > 6 ? 0 : median;
    }
}
