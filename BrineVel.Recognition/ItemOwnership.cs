/*
 * Chooses at most one item proposal for each pair of region and surface, and gives every other
 * proposal a rejection reason. A group is rejected as a whole when its region is missing or
 * NonItem, when the chosen proposal's bounds are invalid, lie outside the region or touch a
 * higher-layer region, or when any candidate is not Occupied. Winners that materially overlap each
 * other are then removed in pairs. Survivors are returned sorted top-to-bottom, then
 * left-to-right.
 */
using System.Collections.Immutable;

namespace BrineVel.Recognition;

public sealed record ItemOwnershipFrame(ImmutableArray<ItemProposal> Items, ImmutableArray<OwnershipRejection> Rejections);

public static class ItemOwnershipResolver {
    public static ItemOwnershipFrame Resolve(IReadOnlyList<InventoryRegion> regions, IReadOnlyList<ItemProposal> proposals) {
        // ToDictionary throws if two regions share an Id.
        var regionsById = regions.ToDictionary(region => region.Id, StringComparer.Ordinal);
        var rejections = new List<OwnershipRejection>();
        var winners = new List<ItemProposal>();

        foreach (var group in proposals.GroupBy(item => (item.RegionId, item.SurfaceId))) {
            var candidates = group.ToArray();
            if (!regionsById.TryGetValue(group.Key.RegionId, out var region) || region.Kind == InventoryRegionKind.NonItem) {
                rejections.AddRange(candidates.Select(item => new OwnershipRejection(item.CandidateId, "outside_item_region")));
                continue;
            }

            // Detector-backed proposals win over others, then higher confidence; the ordinal
            // tie-break on CandidateId keeps the choice deterministic.
            var best = candidates.OrderByDescending(item => item.DetectorBacked).ThenByDescending(item => item.Confidence).ThenBy(item => item.CandidateId, StringComparer.Ordinal).First();
            if (!best.Bounds.IsValid || !region.Bounds.Contains(best.Bounds) || regions.Any(other => other.Layer > region.Layer && other.Bounds.Intersection(best.Bounds) > 0)) {
                rejections.AddRange(candidates.Select(item => new OwnershipRejection(item.CandidateId, "invalid_or_occluded_bounds")));
                continue;
            }
            // One unconfirmed candidate blocks the whole group, including the best one.
            if (candidates.Any(item => item.Occupancy != ItemOccupancy.Occupied)) {
                rejections.AddRange(candidates.Select(item => new OwnershipRejection(item.CandidateId, "occupancy_unconfirmed")));
                continue;
            }

            winners.Add(best);
            rejections.AddRange(candidates.Where(item => item != best).Select(item => new OwnershipRejection(item.CandidateId, "same_physical_surface")));
        }

        var conflicts = new HashSet<string>(StringComparer.Ordinal);
        // Every pair is compared, so a winner that conflicts with several others appears once in
        // the set.
        for (var i = 0; i < winners.Count; i++) for (var j = i + 1; j < winners.Count; j++) {
            if (MateriallyOverlaps(winners[i].Bounds, winners[j].Bounds)) {
                conflicts.Add(winners[i].CandidateId);
                conflicts.Add(winners[j].CandidateId);
            }
        }
        rejections.AddRange(conflicts.Select(id => new OwnershipRejection(id, "conflicting_physical_ownership")));

        return new ItemOwnershipFrame(
            winners.Where(item => !conflicts.Contains(item.CandidateId)).OrderBy(item => item.Bounds.Top).ThenBy(item => item.Bounds.Left).ToImmutableArray(),
            rejections.ToImmutableArray());
    }

    private static bool MateriallyOverlaps(ItemBounds left, ItemBounds right) {
        var horizontal = Math.Max(0, Math.Min(left.Right, right.Right) - Math.Max(left.Left, right.Left));
        var vertical = Math.Max(0, Math.Min(left.Bottom, right.Bottom) - Math.Max(left.Top, right.Top));
        if (horizontal <= 0 || vertical <= 0) {
            return false;
        }
        // A small overlap between adjacent cards is not treated as a conflict
        // that would make both items in the frame unusable.
        var minimumDimension = Math.Min(Math.Min(left.Width, left.Height), Math.Min(right.Width, right.Height));
        // For example, if the smallest side is 50, the threshold is 6. For a smallest side of 10,
        // the floor of 2 applies instead of 1.2.
        var threshold = Math.Max(2, minimumDimension * 0.12);
        return horizontal > threshold && vertical > threshold;
    }
}
