/*
 * Sums the net value of labels lying inside a safe box's contents area into display text. The
 * total is marked partial when any of those labels lacks a usable price.
 */
using System.Globalization;

namespace BrineVel.Core;

public sealed record SafeBoxSummary(LabelBounds Caption, LabelBounds Anchor, LabelBounds Contents)
{
    /// <summary>
    /// A label counts only if its bounds lie wholly inside Contents; the edges are inclusive.
    /// </summary>
    public IEnumerable<Label> SelectItems(IEnumerable<Label> labels) =>
        labels.Where(label => label.Bounds.Left >= Contents.Left
            && label.Bounds.Top >= Contents.Top
            && label.Bounds.Right <= Contents.Right
            && label.Bounds.Bottom <= Contents.Bottom);

    public string TextFor(IEnumerable<Label> labels)
    {
        decimal total = 0;
        var pricedItems = 0;
        var partial = false;
        foreach (var label in SelectItems(labels))
        {
            var quantity = label.UsesUnitPrice ? label.StackQuantity : 1;
            // A unit-priced stack uses its stack quantity, and any other label counts as one.
            // Non-Fresh evidence or a missing or out-of-range quantity marks the total partial.
            // For example, 870 plus one stale label gives 总值：870（部分）.
            var net = label.PriceEvidence is not { State: PriceState.Fresh } || quantity is not (>= 1 and <= 999)
                ? null : label.PriceEvidence.GetNetSalePrice(quantity!.Value);
            if (net is not { } value) { partial = true; continue; }
            total += value;
            ++pricedItems;
        }
        return pricedItems == 0
            ? "总值：—"
            : "总值：" + total.ToString("N0", CultureInfo.InvariantCulture) + (partial ? "（部分）" : "");
    }
}
