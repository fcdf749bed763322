/*
 * Checks label pricing for display, how a safe box totals the labels inside it, the trading fee,
 * the rules LabelFrame enforces on its labels, and how LatestFrameExchange keeps only the newest
 * captured frame.
 */
using System.Collections.Immutable;
using BrineVel.Core;
using BrineVel.Recognition;

namespace BrineVel.Tests.Core;

public sealed class LabelPricingTests
{
    private static readonly PriceEvidence Fresh1000 = new(PriceState.Fresh, 1000);
    private static readonly ItemDefinitionCatalog Items = new("test",
    [
        new ItemDefinition("7.62x39mm PS", "df-tid-2001", ItemKind.Ammunition, "7.62x39mm", ItemPricingUnit.Round, 60, 1, 1, 2, true),
        new ItemDefinition("AKM突击步枪", "df-tid-1001", ItemKind.Weapon, "突击步枪", ItemPricingUnit.Item, 1, 4, 2, 3, true),
    ]);

    /// <summary>
    /// Builds a 10×10 label at the given left edge, carrying a fresh price of 1000 unless other
    /// evidence is given.
    /// </summary>
    private static Label Priced(double left = 0, PriceEvidence? evidence = null, string? id = null, bool unit = false, int? stack = null, int? cells = null) =>
        new("物品", new LabelBounds(left, 0, 10, 10), StableItemId: id, PriceEvidence: evidence ?? Fresh1000, UsesUnitPrice: unit, StackQuantity: stack, OccupiedCells: cells);

    /// <summary>
    /// A fresh 1000 nets 870, so the whole item shows 870 and four cells show 217.5 each. A
    /// 30-round stack shown as an ammunition group is 30 × 870 = 26100, and a single round with the
    /// group view off is 870.
    /// </summary>
    [Theory]
    [InlineData(false, false, "df-tid-1001", false, null, 4, 870, LabelPriceUnit.Item)]
    [InlineData(true, false, "df-tid-1001", false, null, 4, 217.5, LabelPriceUnit.Cell)]
    [InlineData(true, true, "df-tid-2001", true, 30, 1, 26100, LabelPriceUnit.AmmunitionGroup)]
    [InlineData(false, true, "df-tid-2001", true, 90, 1, 870, LabelPriceUnit.Round)]
    public void DisplayPriceFollowsUnit(bool singleCell, bool ammoGroup, string id, bool unit, int? stack, int cells, double net, LabelPriceUnit expected)
    {
        var price = LabelPricePresentation.GetDisplayPrice(Priced(id: id, unit: unit, stack: stack, cells: cells), singleCell, ammoGroup, Items);

        Assert.Equal(((decimal)net, expected), (price!.Value.NetPrice, price.Value.Unit));
    }

    [Fact]
    public void SafeBoxTotalsFreshItemsInsideAndMarksPartial()
    {
        var box = new SafeBoxSummary(new LabelBounds(0, 0, 1, 1), new LabelBounds(0, 0, 1, 1), new LabelBounds(0, 0, 50, 50));

        // The 3-round stack inside the 50×50 area nets 3 × 870 = 2,610. The stale label adds
        // nothing and the text is marked partial, and the label at left 100 lies outside the area.
        // With only a missing price, the total shows a dash.
        Assert.Equal("总值：2,610（部分）", box.TextFor([Priced(0, unit: true, stack: 3), Priced(20, new PriceEvidence(PriceState.Stale)), Priced(100)]));
        Assert.Equal("总值：—", box.TextFor([Priced(20, new PriceEvidence(PriceState.Missing))]));
    }

    [Theory]
    [InlineData(1000, 3, 2610)]
    [InlineData(50, 1, 44)]
    public void NetProceedsTakesFeeAndRounds(int price, int quantity, int net) =>
        Assert.Equal(net, TradingFee.NetProceeds(price, quantity));

    [Fact]
    public void NetProceedsRefusesQuantityOutOfRange() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => TradingFee.NetProceeds(1000, 1000));

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void LabelFrameRefusesBadLabel(int fault)
    {
        var label = new Label("物品", new LabelBounds(0, 0, 10, 10), PhysicalItemId: "a");
        // The faults are a label reaching past the 100-wide viewport, confidence above 1, a zero
        // stack, and two labels sharing a physical item id.
        Label[] labels = fault switch
        {
            0 => [label with { Bounds = new LabelBounds(95, 0, 10, 10) }],
            1 => [label with { Confidence = 1.5 }],
            2 => [label with { StackQuantity = 0 }],
            _ => [label, label with { Bounds = new LabelBounds(20, 0, 10, 10) }],
        };

        Assert.ThrowsAny<ArgumentException>(() => new LabelFrame(FrameId.New(), DateTimeOffset.UtcNow, new TargetId("game"),
            new Viewport(0, 0, 100, 100), labels, ImmutableDictionary<string, string>.Empty));
    }

    [Fact]
    public void ExchangeKeepsNewestFrameAndReleasesDropped()
    {
        static CapturedFrame Frame() => new(FrameId.New(), DateTimeOffset.UtcNow, new TargetId("game"), 1, 1, 4,
            CapturePixelFormat.Bgra8, new byte[] { 1, 2, 3, 4 }, new WindowRect(0, 0, 1, 1), 96, "monitor");
        using var exchange = new LatestFrameExchange();
        var first = Frame();
        var second = Frame();

        // Publishing a second frame drops the first and clears its pixels; the frame taken
        // afterwards belongs to the test, which disposes it.
        exchange.Publish(first);
        exchange.Publish(second);

        Assert.True(first.Pixels.IsEmpty);
        Assert.True(exchange.TryTakeLatest(out var taken));
        Assert.Same(second, taken);
        Assert.Equal(1, exchange.Statistics.Dropped);
        taken!.Dispose();
    }
}
