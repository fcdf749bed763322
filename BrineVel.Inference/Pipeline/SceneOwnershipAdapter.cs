/*
 * Turns one BGRA frame, detector regions and item candidates into ownership proposals, then passes
 * them to ItemOwnershipResolver. Resolve finds card-like rectangles from Canny edges and builds
 * layer-0 regions from named detections, plus an optional detail-panel region. It places each
 * candidate in its smallest containing region, measures spans in cells and samples occupancy.
 * Three passes over the proposals of each region follow: demote bridging boxes, snap loose boxes
 * to confirmed card lines, and split adjoining pairs. The proposals list and the byId dictionary
 * share candidate ids and are updated together, because the result is rebuilt from byId.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Preprocessing;
using BrineVel.Recognition;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

/// <summary>Bridges post-processed detections into the hierarchical ownership graph.</summary>
internal static class SceneOwnershipAdapter
{
    /// <summary>
    /// Width and height clamp every detection box to the frame, and stride is the byte step per
    /// row. The surface string is "detail:" plus the panel bounds when a detail panel is found,
    /// otherwise "inventory".
    /// </summary>
    public static SceneOwnershipResult Resolve(ReadOnlyMemory<byte> pixels, int width, int height, int stride,
        IReadOnlyList<YoloDetection> detections, IReadOnlyList<PlayerInventoryCandidate> candidates)
    {
        // The checked multiply throws OverflowException instead of wrapping when stride times
        // height exceeds int range.
        var bytes = BgraMemory.GetArray(pixels, checked(stride * height));
        // Passing stride as the row step lets rows padded past width times four bytes be read
        // correctly.
        using var bgra = Mat.FromPixelData(height, width, MatType.CV_8UC4, bytes, stride);
        // Created before the try so the finally block can dispose it; the title, seam and corner
        // helpers all read this single-channel image.
        var gray = new Mat();
        try
        {
            Cv2.CvtColor(bgra, gray, ColorConversionCodes.BGRA2GRAY);
            using var edges = new Mat();
            // Canny uses thresholds 60/150 with aperture 3. List retrieval returns every contour
            // with no hierarchy, so nested card borders and outer panel borders both become
            // candidates.
            Cv2.Canny(gray, edges, 60, 150, 3);
            Cv2.FindContours(edges, out var contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
            // Each contour is simplified with an epsilon of 1.5% of its perimeter (a 400 px
            // outline gives 6 px) and kept only as a convex quadrilateral. Boxes under 30 px on
            // either side are dropped, equal rects are merged, and the array is sorted from
            // smallest area up.
            var rectangles = contours.Select(contour => Cv2.ApproxPolyDP(contour, Cv2.ArcLength(contour, true) * 0.015, true))
                .Where(contour => contour.Length == 4 && Cv2.IsContourConvex(contour))
                .Select(Cv2.BoundingRect)
                .Where(rect => rect.Width >= 30 && rect.Height >= 30)
                .Distinct()
                .OrderBy(rect => rect.Width * rect.Height)
                .ToArray();
            // Within each detection name, boxes are ordered by top, left, width, then height, so
            // suffixes are stable: the topmost rig_section becomes "rig_section:0". weapon_slot
            // maps to Weapon and the rest to Inventory, all on layer 0. Indexes are assigned
            // before the validity filter, so dropped boxes leave gaps in the numbering.
            var regions = detections
                .Where(item => item.Name is "player_panel" or "rig_section" or "pocket_section"
                    or "backpack_section" or "safe_box_section" or "weapon_slot")
                .GroupBy(item => item.Name, StringComparer.Ordinal)
                .SelectMany(group => group.OrderBy(item => item.Bounds.Top).ThenBy(item => item.Bounds.Left)
                    .ThenBy(item => item.Bounds.Width).ThenBy(item => item.Bounds.Height)
                    .Select((item, index) => new InventoryRegion($"{item.Name}:{index}", item.Name == "weapon_slot"
                        ? InventoryRegionKind.Weapon : InventoryRegionKind.Inventory, ToBounds(item.Bounds, width, height), 0)))
                .Where(region => region.Bounds.IsValid)
                .ToList();
            // For a 1920x1080 frame, a panel must be 480 to 1536 px wide and at least 540 px tall,
            // with diagonal corner marks. The largest such rect wins; none yields a default Rect
            // of width 0.
            var panel = rectangles.Where(rect => rect.Width >= width * 0.25 && rect.Width <= width * 0.8 && rect.Height >= height * 0.5)
                .Where(rect => HasCornerMarkers(gray, rect))
                .OrderByDescending(rect => rect.Width * rect.Height)
                .FirstOrDefault();
            // Proposals keep insertion order, byId holds the rewritten candidate for each
            // "proposal:n" id, and confirmedCards collects ids whose bounds were replaced by a
            // matched card rectangle.
            var proposals = new List<ItemProposal>();
            var byId = new Dictionary<string, PlayerInventoryCandidate>(StringComparer.Ordinal);
            var confirmedCards = new HashSet<string>(StringComparer.Ordinal);
            // The panel goes in on layer 1, so the candidate loop, which only accepts layer-0
            // regions, never assigns items to it.
            var panelBounds = panel.Width == 0 ? (ItemBounds?)null : ToBounds(panel);
            if (panelBounds is { } panelValue) regions.Add(new("detail-panel", InventoryRegionKind.NonItem, panelValue, 1));

            // The candidate id comes from byId.Count, and byId only grows here, so ids run
            // proposal:0, proposal:1 and so on. The detection box and the generation evidence are
            // both rewritten to the placed bounds, and the surface id encodes owner plus bounds.
            // The proposal's last flag records whether the candidate came from the detector.
            string AddProposal(PlayerInventoryCandidate source, InventoryRegion owner, ItemBounds itemBounds, ItemOccupancy itemOccupancy)
            {
                var surfaceId = $"{owner.Id}:{itemBounds.Left}:{itemBounds.Top}:{itemBounds.Width}:{itemBounds.Height}";
                var candidateId = $"proposal:{byId.Count}";
                var placed = source.Detection with { Bounds = ToDetectionBounds(itemBounds) };
                byId.Add(candidateId, source with { Detection = placed, Generation = source.Generation with
                {
                    CandidateId = candidateId, PhysicalItemId = surfaceId, Bounds = placed.Bounds,
                } });
                proposals.Add(new ItemProposal(candidateId, owner.Id, surfaceId, itemBounds, itemOccupancy,
                    source.Detection.Confidence, source.Generation.Origin == InventoryCandidateOrigin.Detector));
                return candidateId;
            }

            // Replaces only bounds and surface id in both proposals and byId. Occupancy and
            // candidate id are kept.
            void AddPartition(ItemProposal proposal, ItemBounds partition)
            {
                var surfaceId = $"{proposal.RegionId}:{partition.Left}:{partition.Top}:{partition.Width}:{partition.Height}";
                // Looked up by id rather than by record value, because earlier passes may have
                // replaced the stored record.
                int proposalIndex = proposals.FindIndex(item => item.CandidateId == proposal.CandidateId);
                proposals[proposalIndex] = proposal with { Bounds = partition, SurfaceId = surfaceId };
                var source = byId[proposal.CandidateId];
                var partitionBounds = ToDetectionBounds(partition);
                byId[proposal.CandidateId] = source with { Detection = source.Detection with { Bounds = partitionBounds },
                    Generation = source.Generation with { Bounds = partitionBounds, PhysicalItemId = surfaceId } };
            }

            // Every candidate is tested here, but only those that land in a layer-0 region produce
            // a proposal.
            foreach (var candidate in candidates)
            {
                var bounds = ToBounds(candidate.Detection.Bounds, width, height);
                if (!bounds.IsValid) continue;
                // The smallest containing region wins, so an item inside a pocket_section that is
                // itself inside player_panel goes to the pocket.
                var region = regions.Where(candidateRegion => candidateRegion.Layer == 0 && candidateRegion.Bounds.Contains(bounds))
                    .OrderBy(candidateRegion => candidateRegion.Bounds.Area).FirstOrDefault();
                if (region is null) continue;
                // A card must lie inside the region and contain the candidate's centre. Its
                // overlap must cover at least 90% of the smaller area, and its short side must be
                // at least 70% of the candidate's. Its area must be 0.5 to 4.4 times the
                // candidate's (3600 px² accepts 1800 to 15840) and below 95% of the region, which
                // excludes the region's own border. The smallest match is chosen.
                var card = rectangles.Where(rect => region.Bounds.Contains(ToBounds(rect)) && ToBounds(rect).Contains(Center(bounds))
                        && ToBounds(rect).Intersection(bounds) >= Math.Min(bounds.Area, rect.Width * rect.Height) * 0.9
                        && Math.Min(rect.Width, rect.Height) >= Math.Min(bounds.Width, bounds.Height) * 0.7
                        && rect.Width * rect.Height >= bounds.Area * 0.5 && rect.Width * rect.Height <= bounds.Area * 4.4
                        && rect.Width * rect.Height < region.Bounds.Area * 0.95)
                    .OrderBy(rect => rect.Width * rect.Height).FirstOrDefault();
                bool inlineDetail = false;
                // Default Rect has width 0, so a positive width means a card matched.
                if (card.Width > 0)
                {
                    // Includes the current candidate and any other candidate whose centre falls
                    // inside the card.
                    var priorItems = candidates.Where(candidatePeer => ToBounds(card)
                        .Contains(Center(ToBounds(candidatePeer.Detection.Bounds, width, height)))).ToArray();
                    int logicalPriorItems = priorItems.Count(candidatePeer => HasTitle(gray, ToBounds(candidatePeer.Detection.Bounds, width, height)));
                    // The card is adopted only when no art seam lies between vertically stacked
                    // peers, and either at most one candidate sits in the card or exactly one of
                    // them shows a title row. The 2 px inset drops the card's border lines.
                    if (!HasArtSeam(gray, ToBounds(card), priorItems, width, height)
                        && (priorItems.Length <= 1 || logicalPriorItems == 1))
                    {
                        bounds = Inset(ToBounds(card), 2);
                        inlineDetail = true;
                    }
                }
                // Cell size is the median short side of candidates inside the region, taking the
                // upper middle for even counts. For short sides [40, 42, 80] it is 42, so a 130x42
                // box spans round(130/42) = 3 columns and 1 row. The candidate itself normally
                // qualifies, so the fallback is a guard.
                var cellPeers = candidates.Where(peer => region.Bounds.Contains(ToBounds(peer.Detection.Bounds, width, height)))
                    .Select(peer => Math.Min(peer.Detection.Bounds.Width, peer.Detection.Bounds.Height)).OrderBy(value => value).ToArray();
                double cell = cellPeers.Length == 0 ? Math.Min(bounds.Width, bounds.Height) : cellPeers[cellPeers.Length / 2];
                var candidateValue = candidate with { Generation = candidate.Generation with
                {
                    ColumnSpan = Math.Max(1, (int)Math.Round(bounds.Width / cell)),
                    RowSpan = Math.Max(1, (int)Math.Round(bounds.Height / cell)),
                } };
                // A multi-cell supplemental-grid candidate with no title row is not sampled and
                // becomes Uncertain.
                var supplementalSeam = candidateValue.Generation.Origin == InventoryCandidateOrigin.SupplementalGrid
                    && candidateValue.Generation.IsMultiCell && !HasTitle(gray, bounds);
                // Thin slices at the region edge are marked Uncertain instead of being sampled.
                var occupancy = IsThinCardSlice(bounds, region, cell, inlineDetail) || supplementalSeam
                    ? ItemOccupancy.Uncertain : Classify(bgra, bounds, false);
                // Inline-detail ids are recorded so the snapping pass can use their edges as
                // reference lines.
                var proposalId = AddProposal(candidateValue, region, bounds, occupancy);
                if (inlineDetail) confirmedCards.Add(proposalId);
            }
            // A proposal that overlaps two titled, occupied peers lying on either side of it, with
            // those peers not overlapping each other, is demoted to Uncertain. It is demoted only if
            // its area is at most 1.35 times the larger peer.
            foreach (var regionGroup in proposals.ToArray().GroupBy(item => item.RegionId))
            {
                // Each region works on a snapshot, so a demotion made earlier in this pass does
                // not change a peer's occupancy when later bridges are tested.
                var items = regionGroup.ToArray();
                foreach (var bridge in items)
                {
                    var peers = items.Where(item => item.CandidateId != bridge.CandidateId
                        && item.Occupancy == ItemOccupancy.Occupied && HasTitle(gray, item.Bounds) && Aligns(bridge.Bounds, item.Bounds)).ToArray();
                    // Forms each unordered peer pair once; n peers give n(n-1)/2 pairs.
                    var pairs = peers.SelectMany((left, index) => peers.Skip(index + 1).Select(right => (left, right)));
                    if (pairs.Any(pair => !Aligns(pair.left.Bounds, pair.right.Bounds) && BridgesRails(bridge.Bounds, pair.left.Bounds, pair.right.Bounds)
                        && bridge.Bounds.Area <= Math.Max(pair.left.Bounds.Area, pair.right.Bounds.Area) * 1.35))
                    {
                        var index = proposals.FindIndex(item => item.CandidateId == bridge.CandidateId);
                        proposals[index] = bridge with { Occupancy = ItemOccupancy.Uncertain };
                    }
                }
            }
            // Snapping needs at least three confirmed cards that span at least two distinct lefts
            // and two distinct tops, so a single row or column is not enough. Each unconfirmed
            // proposal is moved onto the nearest confirmed edges, and unchanged or rejected
            // results are skipped.
            foreach (var regionGroup in proposals.ToArray().GroupBy(item => item.RegionId))
            {
                var items = regionGroup.Where(item => confirmedCards.Contains(item.CandidateId)).Select(item => item.Bounds).ToArray();
                if (items.Length < 3) continue;
                if (items.Select(item => item.Left).Distinct().Count() < 2) continue;
                if (items.Select(item => item.Top).Distinct().Count() < 2) continue;
                var unconfirmed = regionGroup.Where(item => !confirmedCards.Contains(item.CandidateId));
                foreach (var proposal in unconfirmed)
                {
                    var snapped = CommonLines(items, proposal.Bounds);
                    if (snapped is not { } snappedBounds || snappedBounds == proposal.Bounds) continue;
                    // Without a title the snapped box is left Uncertain.
                    var titled = HasTitle(gray, snappedBounds);
                    var snappedOccupancy = titled ? Classify(bgra, snappedBounds, false) : ItemOccupancy.Uncertain;
                    var snappedSurface = $"{proposal.RegionId}:{snappedBounds.Left}:{snappedBounds.Top}:{snappedBounds.Width}:{snappedBounds.Height}";
                    // IndexOf compares record values; the snapshot entry still equals the stored
                    // one because this pass writes each proposal at most once.
                    var snappedIndex = proposals.IndexOf(proposal);
                    proposals[snappedIndex] = proposal with { Bounds = snappedBounds, SurfaceId = snappedSurface, Occupancy = snappedOccupancy };
                    var snappedCandidate = byId[proposal.CandidateId];
                    byId[proposal.CandidateId] = snappedCandidate with { Detection = snappedCandidate.Detection with { Bounds = ToDetectionBounds(snappedBounds) },
                        Generation = snappedCandidate.Generation with { Bounds = ToDetectionBounds(snappedBounds), PhysicalItemId = snappedSurface } };
                }
            }
            // Every pair in a region is tested, re-reading the current records so a box already
            // cut by an earlier pair is tested with its new bounds. Only occupied, titled pairs
            // whose edges overlap by a thin band are split.
            foreach (var regionGroup in proposals.ToArray().GroupBy(item => item.RegionId))
            {
                var members = regionGroup.ToArray();
                for (int left = 0; left < members.Length; left++)
                    for (int right = left + 1; right < members.Length; right++)
                    {
                        var first = proposals[proposals.FindIndex(item => item.CandidateId == members[left].CandidateId)];
                        var second = proposals[proposals.FindIndex(item => item.CandidateId == members[right].CandidateId)];
                        if (first.Occupancy != ItemOccupancy.Occupied || second.Occupancy != ItemOccupancy.Occupied || !HasTitle(gray, first.Bounds)
                            || !HasTitle(gray, second.Bounds) || !Adjoin(first.Bounds, second.Bounds, out var firstHalf, out var secondHalf)) continue;
                        AddPartition(first, firstHalf);
                        AddPartition(second, secondHalf);
                    }
            }
            // Attachment slots lie inside the panel below its top 35%, with a width-to-height
            // ratio of 0.75 to 1.3 and a width of 10% to 24% of the panel; a 600 px panel accepts
            // 60 to 144 px. Each slot also needs at least two others on the same row, with Y and
            // height within 8% and horizontal offset beyond 0.8 widths.
            if (panelBounds is { } panelArea)
            {
                var attachments = rectangles.Where(rect => panelArea.Contains(ToBounds(rect)) && rect.Y > panelArea.Top + panelArea.Height * 0.35
                        && (double)rect.Width / rect.Height is >= 0.75 and <= 1.3
                        && rect.Width >= panelArea.Width * 0.1 && rect.Width <= panelArea.Width * 0.24)
                    .Where(rect => rectangles.Count(other => other != rect && Math.Abs(other.Y - rect.Y) < rect.Height * 0.08
                        && Math.Abs(other.Height - rect.Height) < rect.Height * 0.08 && Math.Abs(other.X - rect.X) > rect.Width * 0.8
                        && panelArea.Contains(ToBounds(other))) >= 2)
                    .ToArray();
                var processedAttachments = new List<Rect>();
                foreach (var slot in attachments)
                {
                    // Slots follow the rectangles' ascending-area order, so the smaller box of an
                    // overlapping pair is kept, and any later slot more than half covered by a
                    // kept one is skipped.
                    if (processedAttachments.Any(item => ToBounds(item).Intersection(ToBounds(slot)) > slot.Width * slot.Height * 0.5)) continue;
                    processedAttachments.Add(slot);
                    var attachmentBounds = Inset(ToBounds(slot), 2);
                    var regionId = $"attachment:{slot.X}:{slot.Y}";
                    // Attachment regions sit on layer 2, away from both the item regions and the
                    // panel layer.
                    var attachmentRegion = new InventoryRegion(regionId, InventoryRegionKind.Attachment, ToBounds(slot), 2);
                    regions.Add(attachmentRegion);
                    // A synthetic detection with a fixed class id and 0.5 confidence stands in for
                    // the slot, giving it a 1x1 supplemental-grid candidate.
                    var detection = new YoloDetection(-3, "item_box", 0.5f, ToDetectionBounds(attachmentBounds));
                    var generation = new CandidateGenerationEvidence(regionId, regionId, detection.Bounds, InventoryCandidateOrigin.SupplementalGrid,
                        slot.X, slot.Y, 1, 1, ImmutableArray<CandidateSpatialRelation>.Empty);
                    // Bridged classification adds the edge brightness check in Classify.
                    AddProposal(new(detection, generation), attachmentRegion, attachmentBounds, Classify(bgra, attachmentBounds, true));
                }
            }
            // The resolver receives every region, including the panel and the attachment slots.
            var model = ItemOwnershipResolver.Resolve(regions, proposals);
            var surface = panelBounds is { } detailPanel
                ? $"detail:{detailPanel.Left}:{detailPanel.Top}:{detailPanel.Width}:{detailPanel.Height}"
                : "inventory";
            // Each resolved item is paired with its rewritten candidate from byId. Single requires
            // exactly one region with the item's region id and throws otherwise.
            return new SceneOwnershipResult(surface,
                model.Items.Select(item => new OwnedInventoryItem(byId[item.CandidateId],
                    regions.Single(region => region.Id == item.RegionId))).ToImmutableArray(), model.Rejections)
            { Proposals = proposals.ToImmutableArray() };
        }
        finally { gray?.Dispose(); }
    }

    /// <summary>
    /// Two boxes adjoin when they overlap by a thin band along one axis, at most 12% of the
    /// smallest side of either, while overlapping at least 72% of the shorter extent on the other
    /// axis; both are then cut at the band's midpoint. For x spans 0-100 and 95-195 at equal
    /// heights of 100, the overlap is 5 against a tolerance of 12, so the boundary is 97.5 and each
    /// half is 97.5 wide. On false, the outputs are the unchanged inputs.
    /// </summary>
    private static bool Adjoin(ItemBounds left, ItemBounds right, out ItemBounds firstHalf, out ItemBounds secondHalf)
    {
        firstHalf = left;
        secondHalf = right;
        var overlapWidth = Math.Max(0, Math.Min(left.Right, right.Right) - Math.Max(left.Left, right.Left));
        var overlapHeight = Math.Max(0, Math.Min(left.Bottom, right.Bottom) - Math.Max(left.Top, right.Top));
        // Overlaps of 1 px or less on either axis are treated as touching, not adjoining.
        if (overlapWidth <= 1 || overlapHeight <= 1) return false;
        var tolerance = Math.Min(Math.Min(left.Width, left.Height), Math.Min(right.Width, right.Height)) * 0.12;
        if (left.Left < right.Left && overlapWidth <= tolerance && overlapHeight >= Math.Min(left.Height, right.Height) * 0.72)
        {
            double boundary = (left.Right + right.Left) / 2; firstHalf = left with { Width = boundary - left.Left };
            secondHalf = right with { Left = boundary, Width = right.Right - boundary };
            return firstHalf.IsValid && secondHalf.IsValid;
        }
        if (right.Left < left.Left && overlapWidth <= tolerance && overlapHeight >= Math.Min(left.Height, right.Height) * 0.72)
        {
            double boundary = (right.Right + left.Left) / 2; secondHalf = right with { Width = boundary - right.Left };
            firstHalf = left with { Left = boundary, Width = left.Right - boundary }; return firstHalf.IsValid && secondHalf.IsValid;
        }
        if (left.Top < right.Top && overlapHeight <= tolerance && overlapWidth >= Math.Min(left.Width, right.Width) * 0.72)
        {
            double boundary = (left.Bottom + right.Top) / 2; firstHalf = left with { Height = boundary - left.Top };
            secondHalf = right with { Top = boundary, Height = right.Bottom - boundary };
            return firstHalf.IsValid && secondHalf.IsValid;
        }
        if (right.Top < left.Top && overlapHeight <= tolerance && overlapWidth >= Math.Min(left.Width, right.Width) * 0.72)
        {
            double boundary = (right.Bottom + left.Top) / 2; secondHalf = right with { Height = boundary - right.Top };
            firstHalf = left with { Top = boundary, Height = left.Bottom - boundary }; return firstHalf.IsValid && secondHalf.IsValid;
        }
        return false;
    }

    /// <summary>
    /// Samples a 15-row strip centred on seamY across the box, inset by 8% of its width (at least 4
    /// px) on each side, then computes each row's mean and standard deviation. Strips narrower than
    /// 20 px or shorter than 3 rows return false.
    /// </summary>
    private static bool HasArtSeam(Mat gray, ItemBounds bounds, double seamY)
    {
        int inset = Math.Max(4, (int)Math.Round(bounds.Width * 0.08));
        int left = Math.Clamp((int)Math.Round(bounds.Left) + inset, 0, gray.Width);
        int right = Math.Clamp((int)Math.Round(bounds.Right) - inset, 0, gray.Width);
        int top = Math.Clamp((int)Math.Round(seamY) - 7, 0, gray.Height);
        int bottom = Math.Clamp((int)Math.Round(seamY) + 8, 0, gray.Height);
        if (right - left < 20 || bottom - top < 3) return false;
        using var strip = new Mat(gray, new Rect(left, top, right - left, bottom - top));
        strip.GetArray(out byte[] pixels);
        var means = new double[strip.Height]; var deviations = new double[strip.Height];
        for (int y = 0; y < strip.Height; y++)
        {
            double sum = 0, squares = 0;
            for (int column = 0; column < strip.Width; column++) { byte value = pixels[y * strip.Width + column]; sum += value; squares += value * value; }
            means[y] = sum / strip.Width;
            deviations[y] = Math.Sqrt(Math.Max(0, squares / strip.Width - means[y] * means[y]));
        }
        // Two adjacent flat rows (deviation at most 18) whose means differ by 7 or more count as a
        // seam.
        for (int y = 0; y < strip.Height - 1; y++)
        {
            // A material edge inside art remains coherent on both rows; this excludes gradients and noise.
            if (Math.Max(deviations[y], deviations[y + 1]) <= 18 && Math.Abs(means[y + 1] - means[y]) >= 7) return true;
        }
        return false;
    }

    /// <summary>Looks for a horizontal seam inside the bounds midway between two vertically stacked peers.</summary>
    private static bool HasArtSeam(Mat gray, ItemBounds bounds, IReadOnlyList<PlayerInventoryCandidate> peers, int width, int height)
    {
        // A pair counts as stacked when the two overlap by less than half the smaller area, share
        // at least 65% of the narrower width, and have centres at least 55% of the shorter height
        // apart. For tops 100 and 170 with height 60, the centres are 130 and 200, 70 apart
        // against 33, so the seam row is 165.
        for (int left = 0; left < peers.Count; left++)
            for (int right = left + 1; right < peers.Count; right++)
            {
                var first = ToBounds(peers[left].Detection.Bounds, width, height); var second = ToBounds(peers[right].Detection.Bounds, width, height);
                double horizontalOverlap = Math.Max(0, Math.Min(first.Right, second.Right) - Math.Max(first.Left, second.Left));
                double centerDistance = Math.Abs(first.Top + first.Height / 2 - second.Top - second.Height / 2);
                double overlap = first.Intersection(second) / Math.Max(1, Math.Min(first.Area, second.Area));
                if (overlap >= 0.5 || horizontalOverlap < Math.Min(first.Width, second.Width) * 0.65 || centerDistance < Math.Min(first.Height, second.Height) * 0.55) continue;
                double seam = (first.Top + first.Height / 2 + second.Top + second.Height / 2) / 2;
                if (HasArtSeam(gray, bounds, seam)) return true;
            }
        return false;
    }

    /// <summary>
    /// The bridge's centre must lie strictly between the two centres horizontally while the peers
    /// share vertical extent, or vertically while they share horizontal extent.
    /// </summary>
    private static bool BridgesRails(ItemBounds bridge, ItemBounds first, ItemBounds second)
    {
        double bridgeCenterX = bridge.Left + bridge.Width / 2, firstCenterX = first.Left + first.Width / 2, secondCenterX = second.Left + second.Width / 2;
        double bridgeCenterY = bridge.Top + bridge.Height / 2, firstCenterY = first.Top + first.Height / 2, secondCenterY = second.Top + second.Height / 2;
        bool spansColumn = Math.Max(first.Top, second.Top) < Math.Min(first.Bottom, second.Bottom)
            && bridgeCenterX > Math.Min(firstCenterX, secondCenterX) && bridgeCenterX < Math.Max(firstCenterX, secondCenterX);
        bool spansRow = Math.Max(first.Left, second.Left) < Math.Min(first.Right, second.Right)
            && bridgeCenterY > Math.Min(firstCenterY, secondCenterY) && bridgeCenterY < Math.Max(firstCenterY, secondCenterY);
        return spansColumn || spansRow;
    }

    /// <summary>
    /// Overlap must exceed max(2, 12% of the smallest side) on both axes; 50 px boxes need more
    /// than 6 px.
    /// </summary>
    private static bool Aligns(ItemBounds left, ItemBounds right)
    {
        var overlapWidth = Math.Max(0, Math.Min(left.Right, right.Right) - Math.Max(left.Left, right.Left));
        var overlapHeight = Math.Max(0, Math.Min(left.Bottom, right.Bottom) - Math.Max(left.Top, right.Top));
        var tolerance = Math.Max(2, Math.Min(Math.Min(left.Width, left.Height), Math.Min(right.Width, right.Height)) * 0.12);
        return overlapWidth > tolerance && overlapHeight > tolerance;
    }

    /// <summary>Snaps each edge of the bounds to the nearest matching peer edge within tolerance.</summary>
    private static ItemBounds? CommonLines(IReadOnlyList<ItemBounds> peers, ItemBounds bounds)
    {
        // The snap limit is 14% of the shorter side, 8.4 px for a 60x80 box. Each edge snaps
        // independently, and the result is rejected unless it still holds the original centre and
        // keeps 0.65 to 1.5 times the original area.
        double limit = Math.Min(bounds.Width, bounds.Height) * 0.14;
        double? left = NearestCoordinate(bounds.Left, peers.Select(item => item.Left), limit);
        double? right = NearestCoordinate(bounds.Right, peers.Select(item => item.Right), limit);
        double? top = NearestCoordinate(bounds.Top, peers.Select(item => item.Top), limit);
        double? bottom = NearestCoordinate(bounds.Bottom, peers.Select(item => item.Bottom), limit);
        if (left is null || right is null || top is null || bottom is null) return null;
        var intersection = new ItemBounds(left.Value, top.Value, right.Value - left.Value, bottom.Value - top.Value);
        return intersection.IsValid && intersection.Contains(Center(bounds)) && intersection.Area >= bounds.Area * 0.65
            && intersection.Area <= bounds.Area * 1.5 ? intersection : null;
    }

    /// <summary>
    /// The interior is inset by 12% of the shorter side, at least 4 px, so a 100x100 box samples
    /// 76x76. An interior under 8 px on either side is Uncertain.
    /// </summary>
    internal static ItemOccupancy Classify(Mat bgra, ItemBounds bounds, bool bridged)
    {
        var interior = Inset(bounds, Math.Max(4, Math.Min(bounds.Width, bounds.Height) * 0.12));
        if (interior.Width < 8 || interior.Height < 8) return ItemOccupancy.Uncertain;
        using var roi = new Mat(bgra, new Rect((int)interior.Left, (int)interior.Top, (int)interior.Width, (int)interior.Height));
        using var sampled = new Mat();
        Cv2.CvtColor(roi, sampled, ColorConversionCodes.BGRA2GRAY);
        Cv2.MeanStdDev(sampled, out _, out var deviation);
        // Occupied art is textured, but an empty cell region remains absent even if it contains tiny UI marks.
        if (deviation.Val0 < 8) return ItemOccupancy.Empty;
        // Samples two columns at 10% in from the left and right, from 40% to 88% of the height. At
        // least 65% of the samples need a brightest channel of 75 or more; otherwise the result is
        // Uncertain.
        if (bridged)
        {
            var values = new List<Vec4b>();
            foreach (int x in new[] { (int)(bounds.Left + bounds.Width * 0.1), (int)(bounds.Right - bounds.Width * 0.1) })
                for (int y = (int)(bounds.Top + bounds.Height * 0.40); y < bounds.Bottom - bounds.Height * 0.12; y++)
                    values.Add(bgra.At<Vec4b>(y, x));
            if (values.Count(value => Math.Max(value.Item0, Math.Max(value.Item1, value.Item2)) >= 75) < values.Count * 0.65)
                return ItemOccupancy.Uncertain;
        }
        return ItemOccupancy.Occupied;
    }

    /// <summary>
    /// A box is thin when its short side is under 84% of the cell; with a 50 px cell that means
    /// under 42 px. Thin boxes in a player_panel region always qualify. Elsewhere they qualify only
    /// within max(3, 18% of the cell), 9 px here, of any region edge.
    /// </summary>
    private static bool IsThinCardSlice(ItemBounds bounds, InventoryRegion region, double cell, bool inlineDetail)
    {
        if (inlineDetail || cell <= 0 || Math.Min(bounds.Width, bounds.Height) >= cell * 0.84) return false;
        if (region.Id.StartsWith("player_panel:", StringComparison.Ordinal)) return true;
        double tolerance = Math.Max(3, cell * 0.18);
        return bounds.Left - region.Bounds.Left <= tolerance || region.Bounds.Right - bounds.Right <= tolerance
            || bounds.Top - region.Bounds.Top <= tolerance || region.Bounds.Bottom - bounds.Bottom <= tolerance;
    }

    /// <summary>Finds a row of item-card title glyphs in the top band of the card.</summary>
    private static bool HasTitle(Mat gray, ItemBounds bounds)
    {
        // The band starts 3 px inside the top-left corner, is 6 px narrower than the box, and is
        // 26% of the shorter side tall; an 80x80 box gives a 74x20 band. Width and height are
        // clipped to the image's right and bottom.
        int left = (int)bounds.Left + 3;
        int top = (int)bounds.Top + 3;
        int width = Math.Max(1, (int)bounds.Width - 6);
        int titleBandHeight = Math.Max(1, (int)(Math.Min(bounds.Width, bounds.Height) * 0.26));
        using var title = new Mat(gray, new Rect(left, top, Math.Min(width, gray.Width - left), Math.Min(titleBandHeight, gray.Height - top)));
        using var alpha = new Mat();

        // Dim title bands use a lower threshold.
        int threshold = Cv2.Mean(title).Val0 < 85 ? 120 : 140;
        Cv2.Threshold(title, alpha, threshold, 255, ThresholdTypes.Binary);
        if (HasGlyphRow(alpha, titleBandHeight)) return true;

        // When fixed thresholding finds no row, a 9x5 top-hat lifts small bright strokes above an
        // uneven background before a low threshold of 25.
        using var expanded = new Mat();
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(9, 5));
        Cv2.MorphologyEx(title, expanded, MorphTypes.TopHat, kernel);
        Cv2.Threshold(expanded, alpha, 25, 255, ThresholdTypes.Binary);
        return HasGlyphRow(alpha, titleBandHeight);
    }

    /// <summary>
    /// Glyph boxes must be 4 px to the band height tall, at most 1.5 band heights wide, and start
    /// in the upper 80% of the band. A row needs three boxes, counting the anchor, whose vertical
    /// centres lie within max(4, 18% of the band) of the anchor's; a 20 px band gives 4 px.
    /// </summary>
    private static bool HasGlyphRow(Mat alpha, int titleBandHeight)
    {
        Cv2.FindContours(alpha, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var glyphs = contours.Select(Cv2.BoundingRect)
            .Where(rect => rect.Height >= 4 && rect.Height <= titleBandHeight && rect.Width >= 1
                && rect.Width <= titleBandHeight * 1.5 && rect.Y <= titleBandHeight * 0.8)
            .ToArray();
        double lineTolerance = Math.Max(4, titleBandHeight * 0.18);
        return glyphs.Any(anchor => glyphs.Count(rect => Math.Abs(rect.Y + rect.Height / 2.0 - (anchor.Y + anchor.Height / 2.0)) <= lineTolerance) >= 3);
    }

    /// <summary>Checks a card's top-right corner for both rising and falling diagonal line segments.</summary>
    private static bool HasCornerMarkers(Mat gray, Rect bounds)
    {
        // The corner patch is width/13 px square, clamped to 12..48, and sits 6 px in from the top
        // and right edges. A 520 px card gives 40 px, a Hough vote threshold of 13 and a minimum
        // segment length of 14, with gaps up to 3 px bridged.
        int size = Math.Clamp(bounds.Width / 13, 12, 48);
        int right = Math.Min(gray.Width - 1, bounds.Right - 6);
        int y = Math.Clamp(bounds.Y + 6, 0, gray.Height - size - 1);
        int x = Math.Max(bounds.X, right - size);
        using var corner = new Mat(gray, new Rect(x, y, size, size));
        using var edges = new Mat();
        Cv2.Canny(corner, edges, 80, 180);
        var lines = Cv2.HoughLinesP(edges, 1, Math.PI / 180, Math.Max(6, size / 3), size * 0.35, 3);
        return lines.Any(IsPositiveDiagonal) && lines.Any(IsNegativeDiagonal);
    }

    /// <summary>
    /// Slopes are in image coordinates with y pointing down, so 0.6 to 1.5 (roughly 31 to 56
    /// degrees) means descending to the right on screen. Vertical segments are excluded before
    /// dividing.
    /// </summary>
    internal static bool IsPositiveDiagonal(LineSegmentPoint line)
        => line.P2.X != line.P1.X && (double)(line.P2.Y - line.P1.Y) / (line.P2.X - line.P1.X) is >= .6 and <= 1.5;
    internal static bool IsNegativeDiagonal(LineSegmentPoint line)
        => line.P2.X != line.P1.X && (double)(line.P2.Y - line.P1.Y) / (line.P2.X - line.P1.X) is >= -1.5 and <= -.6;

    /// <summary>Two-pixel box at the centre of the bounds.</summary>
    private static ItemBounds Center(ItemBounds bounds)
        => new(bounds.Left + bounds.Width / 2 - 1, bounds.Top + bounds.Height / 2 - 1, 2, 2);

    /// <summary>
    /// An amount larger than half a side yields a negative size; Classify checks the interior size
    /// before sampling.
    /// </summary>
    private static ItemBounds Inset(ItemBounds bounds, double amount)
        => new(bounds.Left + amount, bounds.Top + amount, bounds.Width - 2 * amount, bounds.Height - 2 * amount);

    private static ItemBounds ToBounds(Rect bounds) => new(bounds.X, bounds.Y, bounds.Width, bounds.Height);

    /// <summary>
    /// Converts width and height into right and bottom corner coordinates.
    /// </summary>
    private static DetectionBounds ToDetectionBounds(ItemBounds bounds)
        => new((float)bounds.Left, (float)bounds.Top, (float)bounds.Right, (float)bounds.Bottom);

    /// <summary>
    /// Each edge is rounded to a whole pixel and clamped to the frame, so left -5.4 and right 30.6
    /// become a 0..31 box, and a box wholly outside collapses to zero size.
    /// </summary>
    private static ItemBounds ToBounds(DetectionBounds bounds, int width, int height)
    {
        double left = Math.Clamp(Math.Round(bounds.Left), 0, width);
        double top = Math.Clamp(Math.Round(bounds.Top), 0, height);
        return new(left, top, Math.Clamp(Math.Round(bounds.Right), 0, width) - left,
            Math.Clamp(Math.Round(bounds.Bottom), 0, height) - top);
    }

    /// <summary>
    /// Ties go to the smaller coordinate, and distances beyond the limit return null. First needs a
    /// non-empty sequence, which CommonLines guarantees by requiring at least three confirmed
    /// cards.
    /// </summary>
    private static double? NearestCoordinate(double value, IEnumerable<double> peers, double limit)
    {
        var nearest = peers.OrderBy(peer => Math.Abs(peer - value)).ThenBy(peer => peer).First();
        return Math.Abs(nearest - value) > limit ? null : nearest;
    }
}
