/*
 * Tests three recognition policies on small fixed inputs, checking the reason code each one
 * returns. `ItemDecisionPolicy` weighs classifier and text evidence against the region kind, the
 * catalog and caliber. `ItemOwnershipResolver` keeps one proposal per surface and rejects the
 * rest. `StackQuantityPolicy` parses and combines stack-count readings.
 */
using BrineVel.Recognition;

namespace BrineVel.Tests.Recognition;

public sealed class DecisionTests
{
    /// <summary>
    /// The "A/B" entry has a slash, so the "A_B" classifier case below tests name matching across
    /// that character.
    /// </summary>
    private static readonly ItemDefinitionCatalog Catalog = new("t", [
        CatalogTests.Item("AKM突击步枪", ItemKind.Weapon),
        CatalogTests.Item("红点瞄准镜", ItemKind.Attachment),
        CatalogTests.Item("5.56x45mm M855", ItemKind.Ammunition, "5.56x45mm"),
        CatalogTests.Item("A/B", ItemKind.Attachment)]);

    private static IdentityEvidence Evidence(string name, float confidence, IdentityEvidenceSource source) =>
        new(name, confidence, source);

    /// <summary>
    /// Each row pairs a classifier guess (0.8) with optional exact text (0.95). A non-item region
    /// gives "non_item_region" even for a known name. In an inventory region, text naming another
    /// item corrects the classifier. Attachment text in a weapon region is a conflict, and a weapon
    /// guess in an attachment region is a classifier conflict.
    /// </summary>
    [Theory]
    [InlineData(InventoryRegionKind.NonItem, "AKM突击步枪", null, "non_item_region")]
    [InlineData(InventoryRegionKind.Inventory, "AKM突击步枪", "红点瞄准镜", "current_text_corrected_classifier")]
    [InlineData(InventoryRegionKind.Weapon, "AKM突击步枪", "红点瞄准镜", "text_geometry_or_category_conflict")]
    [InlineData(InventoryRegionKind.Inventory, "A_B", null, "classifier_consistent_with_context")]
    [InlineData(InventoryRegionKind.Inventory, "不存在", null, "classifier_name_not_in_catalog")]
    [InlineData(InventoryRegionKind.Attachment, "AKM突击步枪", null, "classifier_geometry_or_category_conflict")]
    public void PolicyDecidesWithReasonCodes(InventoryRegionKind region, string classifier, string? text, string reason)
    {
        var decision = ItemDecisionPolicy.Resolve(
            Evidence(classifier, .8f, IdentityEvidenceSource.Classifier),
            text is null ? null : Evidence(text, .95f, IdentityEvidenceSource.ExactText),
            Catalog, region, isMultiCell: false);
        Assert.Equal(reason, decision.Reason);
    }

    [Fact]
    public void PartialTextDecidesOnlyWithoutClassifierAndAmmunitionChecksCaliber()
    {
        // At 0.99, partial text still does not replace a 0.5 classifier guess; it decides only
        // when no classifier evidence is given.
        var partial = Evidence("红点瞄准镜", .99f, IdentityEvidenceSource.PartialText);
        Assert.Equal("classifier_consistent_with_context", ItemDecisionPolicy.Resolve(
            Evidence("AKM突击步枪", .5f, IdentityEvidenceSource.Classifier), partial, Catalog, InventoryRegionKind.Inventory, false).Reason);
        Assert.Equal("supported_text", ItemDecisionPolicy.Resolve(null, partial, Catalog, InventoryRegionKind.Inventory, false).Reason);

        var ammo = Evidence("5.56x45mm M855", .95f, IdentityEvidenceSource.AmmunitionText);
        // Ammunition text is refused when the visible caliber passed in does not agree with the
        // item, and also when the item spans more than one cell.
        Assert.Equal("text_geometry_or_category_conflict", ItemDecisionPolicy.Resolve(
            null, ammo, Catalog, InventoryRegionKind.Inventory, isMultiCell: false, visibleCaliber: "76239").Reason);
        Assert.Equal("text_geometry_or_category_conflict", ItemDecisionPolicy.Resolve(
            null, ammo, Catalog, InventoryRegionKind.Inventory, isMultiCell: true).Reason);
        // `treatAmmunitionAsOrdinaryItem` lets the same ammunition text pass in an ammunition
        // region, even with that caliber and a multi-cell span.
        Assert.Equal("verified_current_text", ItemDecisionPolicy.Resolve(
            null, ammo, Catalog, InventoryRegionKind.Ammunition, isMultiCell: true, visibleCaliber: "76239",
            treatAmmunitionAsOrdinaryItem: true).Reason);
        // With no evidence at all, the policy reports "insufficient_evidence" instead of choosing.
        Assert.Equal("insufficient_evidence", ItemDecisionPolicy.Resolve(null, null, Catalog, InventoryRegionKind.Inventory, false).Reason);
    }

    [Fact]
    public void OwnershipKeepsOneWinnerPerSurfaceAndRejectsTheRestWithReasons()
    {
        // "menu" lies over the bottom-right corner of "bag" on a higher layer, and "hud" is a
        // non-item region outside the bag.
        InventoryRegion[] regions = [
            new("bag", InventoryRegionKind.Inventory, new(0, 0, 400, 400)),
            new("menu", InventoryRegionKind.Inventory, new(300, 300, 100, 100), Layer: 1),
            new("hud", InventoryRegionKind.NonItem, new(500, 0, 100, 100))];
        ItemProposal Proposal(string id, string surface, ItemBounds bounds, double confidence = .9, bool detector = true,
            ItemOccupancy occupancy = ItemOccupancy.Occupied, string region = "bag") =>
            new(id, region, surface, bounds, occupancy, confidence, detector);

        // Each proposal probes one rule. "a-win" and "b-low" share surface s1 and bounds.
        // "covered" lies entirely under the menu. "x1" (x 200–250) and "x2" (x 220–270) overlap by
        // 30 pixels on different surfaces. "top" conflicts with nothing.
        var frame = ItemOwnershipResolver.Resolve(regions, [
            Proposal("b-low", "s1", new(10, 10, 50, 50), .99, detector: false),
            Proposal("a-win", "s1", new(10, 10, 50, 50), .6),
            Proposal("hud", "s2", new(510, 10, 20, 20), region: "hud"),
            Proposal("covered", "s3", new(320, 320, 30, 30)),
            Proposal("empty", "s4", new(100, 100, 50, 50), occupancy: ItemOccupancy.Empty),
            Proposal("x1", "s5", new(200, 10, 50, 50)),
            Proposal("x2", "s6", new(220, 10, 50, 50)),
            Proposal("top", "s7", new(10, 200, 50, 50))]);

        // The kept items come back in input order, and "a-win" is kept over "b-low" even though
        // "b-low" has the higher confidence and no detector support.
        Assert.Equal(["a-win", "top"], frame.Items.Select(item => item.CandidateId));
        var reasons = frame.Rejections.ToDictionary(r => r.CandidateId, r => r.Reason);
        Assert.Equal("same_physical_surface", reasons["b-low"]);
        Assert.Equal("outside_item_region", reasons["hud"]);
        Assert.Equal("invalid_or_occluded_bounds", reasons["covered"]);
        Assert.Equal("occupancy_unconfirmed", reasons["empty"]);
        Assert.Equal("conflicting_physical_ownership", reasons["x1"]);
        Assert.Equal("conflicting_physical_ownership", reasons["x2"]);
    }

    /// <summary>
    /// Rows show the input rules: plain ASCII digits only, no leading zero, at most `maximum`, no
    /// separators, and no full-width digits.
    /// </summary>
    [Theory]
    [InlineData("12", 60, 12)]
    [InlineData("012", 60, null)]
    [InlineData("61", 60, null)]
    [InlineData("1,2", 60, null)]
    [InlineData("１２", 60, null)]
    public void StackQuantityParsesOnlyPlainDigitsInRange(string text, int maximum, int? expected)
    {
        Assert.Equal(expected.HasValue, StackQuantityPolicy.TryParse(text, maximum, out var quantity));
        // A failed parse leaves the out value at 0.
        Assert.Equal(expected ?? 0, quantity);
    }

    [Fact]
    public void StackQuantityNeedsConsensusOrHighConfidence()
    {
        // Two agreeing readings at 0.8 and 0.78 are accepted, while one 0.8 reading alone is not.
        // A 0.95 reading wins over a disagreeing 0.5 one but not over a disagreeing 0.8 one.
        Assert.Equal(12, StackQuantityPolicy.Resolve([new("12", .8f), new("12", .78f)], 60));
        Assert.Null(StackQuantityPolicy.Resolve([new("12", .8f)], 60));
        Assert.Equal(12, StackQuantityPolicy.Resolve([new("12", .95f), new("7", .5f)], 60));
        Assert.Null(StackQuantityPolicy.Resolve([new("12", .95f), new("13", .8f)], 60));
    }
}
