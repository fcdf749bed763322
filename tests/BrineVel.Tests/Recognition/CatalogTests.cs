/*
 * Tests the shipped default catalog and its OCR text resolver, then shows that unknown or
 * ambiguous text resolves to nothing and that ammunition must be priced per round.
 */
using BrineVel.Recognition;

namespace BrineVel.Tests.Recognition;

public sealed class CatalogTests
{
    [Fact]
    public void DefaultCatalogLoadsShippedResourceAndResolvesOcrText()
    {
        var catalog = ItemDefinitionCatalog.Default;
        // A name spelled with full-width lowercase letters still finds the weapon.
        Assert.True(catalog.TryGet("ａｋｍ 突击步枪", out var weapon));
        Assert.Equal(ItemKind.Weapon, weapon.Kind);
        Assert.True(catalog.IsAmmunition("7.62x39mm PS"));
        Assert.True(catalog.TryGetStableId("df-tid-2001", out var ammo));
        Assert.Equal(ItemPricingUnit.Round, ammo.PricingUnit);

        var resolver = CatalogTextResolver.Default;
        // `Assert.Same` requires the very object the catalog returned, not an equal copy.
        Assert.Same(weapon, resolver.Resolve(["AKM"]));
        Assert.Same(ammo, resolver.Resolve(["7.62x39 PS"]));
        Assert.Equal("安全箱-保险箱", resolver.Resolve(["保险箱"])!.Name);
        // OCR text with no "mm" and a trailing word yields the same caliber key as the catalog
        // spelling.
        Assert.Equal(CatalogTextResolver.CaliberKey("7.62x39mm"), resolver.UniqueCaliber(["7.62x39 弹药"]));
    }

    [Fact]
    public void ResolverRefusesUnknownAndAmbiguousText()
    {
        // "M4A1" is an exact name and also part of the other name; resolving it returns null, so
        // an exact match does not win over that overlap.
        var catalog = new ItemDefinitionCatalog("t", [
            Item("M4A1突击步枪", ItemKind.Weapon), Item("M4A1", ItemKind.Weapon)]);
        var resolver = new CatalogTextResolver(catalog);
        Assert.Null(resolver.Resolve(["M4A1"]));
        Assert.Null(resolver.Resolve(["未知物品"]));
    }

    [Fact]
    public void CatalogRefusesAmmunitionNotPricedPerRound() =>
        Assert.Throws<InvalidDataException>(() => new ItemDefinitionCatalog("t", [
            Item("9x19mm AP", ItemKind.Ammunition) with { PricingUnit = ItemPricingUnit.Item }]));

    /// <summary>
    /// Ammunition gets `Round` and every other kind gets `Item`, so catalogs built from this helper
    /// pass the per-round check unless a test overrides it, as the test above does.
    /// </summary>
    internal static ItemDefinition Item(string name, ItemKind kind, string category = "c", int width = 1) =>
        new(name, "", kind, category, kind == ItemKind.Ammunition ? ItemPricingUnit.Round : ItemPricingUnit.Item, 1, width, 1, null, true);
}
