/*
 * Picks the net price and unit to show for a label: the whole item, one round, an ammunition group
 * or one occupied cell. The total comes from the label's price evidence, and without evidence
 * there is no display price. When group pricing is on, the item definition is looked up by stable
 * id first. Otherwise the single-cell flag chooses between the whole-item, per-round or per-cell
 * price.
 */
namespace BrineVel.Core;

public readonly record struct LabelDisplayPrice(
    decimal NetPrice,
    LabelPriceUnit Unit,
    bool AmmoStackQuantityUnavailable = false);

/// <summary>把 exact integer 价格证据映射为 selection policy 选定的显示单元。</summary>
public static class LabelPricePresentation
{
    public static decimal? GetNetSalePrice(Label label)
    {
        // A null label throws here, before any price evidence is read.
        ArgumentNullException.ThrowIfNull(label);
        return label.PriceEvidence?.NetSalePrice;
    }

    public static LabelDisplayPrice? GetDisplayPrice(
        Label label,
        bool showSingleCellPrice,
        bool showAmmoGroupPrice = false,
        BrineVel.Recognition.ItemDefinitionCatalog? itemDefinitions = null)
    {
        var total = GetNetSalePrice(label);
        if (total is null)
        {
            return null;
        }

        if (showAmmoGroupPrice)
        {
            // Falls back to the default catalog, so callers may omit one.
            var definitions = itemDefinitions ?? BrineVel.Recognition.ItemDefinitionCatalog.Default;
            var stableItemId = label.StableItemId;
            var item =
                stableItemId is not null && definitions.TryGetStableId(stableItemId, out var definition)
                ? definition : null;
            // Only ammunition priced per round takes the group path. Other known items fall
            // through to the single-cell rules.
            if (item?.Kind == BrineVel.Recognition.ItemKind.Ammunition &&
                item.PricingUnit == BrineVel.Recognition.ItemPricingUnit.Round)
            {
                if (label.StackQuantity is > 0 and <= 60)
                {
                    // For a stack of 30 this is the evidence's net price for 30 units. The .Value
                    // throws if that lookup returns null.
                    return new LabelDisplayPrice(
                        label.PriceEvidence!.GetNetSalePrice(label.StackQuantity.Value)!.Value,
                        LabelPriceUnit.AmmunitionGroup);
                }

                // 堆叠数缺失或超过 60 发时退回每发单价，并标记堆叠数量不可用。
                return new LabelDisplayPrice(total.Value, LabelPriceUnit.Round, true);
            }
            // A null item covers both a missing stable id and a stable id the catalog doesn't
            // contain.
            if (item is null && label.UsesUnitPrice)
            {
                // 未知物品但标签使用单价时，同样按每发单价显示并标记堆叠数量不可用。
                return new LabelDisplayPrice(total.Value, LabelPriceUnit.Round, true);
            }
        }
        // With single-cell display off, the whole-item price wins even for labels priced per unit.
        if (!showSingleCellPrice)
        {
            return new LabelDisplayPrice(total.Value, LabelPriceUnit.Item);
        }
        if (label.UsesUnitPrice)
        {
            return new LabelDisplayPrice(total.Value, LabelPriceUnit.Round);
        }
        // A null count also matches this pattern and lands here.
        if (label.OccupiedCells is not (> 0 and <= 1000))
        {
            // 缺少或非法格数时不能伪装为单格；退回整件价。
            return new LabelDisplayPrice(total.Value, LabelPriceUnit.Item);
        }

        // Example: a total of 1200 over 4 cells shows 300 per cell, using decimal division with no
        // rounding step.
        return new LabelDisplayPrice(total.Value / label.OccupiedCells.Value, LabelPriceUnit.Cell);
    }
}
