/*
 * Tests overlay layout rules. Ammunition and medicine labels are left out of the visible minimum,
 * while catalogue unknowns and weapons stay in. Fresh sale prices map to tone bands, and a missing
 * price yields no formatted price.
 */
using BrineVel.Core;
using BrineVel.Platform.Windows;

namespace BrineVel.Tests.PlatformWindows;

public sealed class OverlayLayoutTests
{
    [Theory]
    [InlineData("不在目录里的物品", false)]   // unknown to the catalogue: no definition at all
    [InlineData("AKM突击步枪", false)]
    [InlineData("7.62x39mm PS", true)]       // ammunition
    [InlineData("弹力绷带", true)]            // medicine
    public void VisibleMinimumLeavesOutAmmoAndMedicine(string name, bool excluded)
    {
        var label = new Label(name, new LabelBounds(0, 0, 64, 64));
        // A name with no catalogue definition is not excluded.
        Assert.Equal(excluded, OverlayLayout.IsExcludedFromVisibleMinimum(label));
    }

    [Theory]
    [InlineData(5000, OverlayPriceTone.Low)]
    [InlineData(20000, OverlayPriceTone.Medium)]
    [InlineData(100000, OverlayPriceTone.High)]
    [InlineData(1000000, OverlayPriceTone.Premium)]
    public void PriceToneFollowsTheNetPriceBands(int salePrice, OverlayPriceTone tone)
    {
        var price = OverlayLayout.FormatPrice(new PriceEvidence(PriceState.Fresh, salePrice));
        Assert.Equal(tone, price?.tone);
        // A missing price state produces no formatted price at all, so it has no tone.
        Assert.Null(OverlayLayout.FormatPrice(new PriceEvidence(PriceState.Missing)));
    }
}
