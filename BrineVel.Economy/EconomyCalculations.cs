/*
 * Turns price quotes into profit figures for manufacturing recipes and ammo pack choices, and
 * works out how much of a loadout still has to be bought. Every input is priced through
 * HistoricalPrices.Latest, and any unusable price or field gives null instead of a partial result.
 * The TopOne methods rank the non-null results and break ties by ordinal id, so equal scores pick
 * the same winner each run.
 */
using BrineVel.Core;

namespace BrineVel.Economy;

public static class EconomyCalculations {
    public static ManufactureResult? Manufacture(ManufactureRecipe r, int facilityLevel, HistoricalPrices prices) {
        // A recipe yields null if it is unverified, if the level is too low or has no positive
        // duration, if the output quantity is outside 1 to 999, or if the fee is missing or
        // negative.
        if (r.Verification != "verified" || facilityLevel < r.RequiredLevel || !r.DurationsByLevel.TryGetValue(facilityLevel, out var minutes) || minutes <= 0 || r.OutputQuantity is < 1 or > 999 || r.AdditionalFee is not { } fee || fee < 0 || r.Materials.Length == 0) return null;
        var output = prices.Latest(r.OutputId); if (output is null) return null;
        decimal material = 0; foreach (var ingredient in r.Materials) { var p = prices.Latest(ingredient.ItemId); if (p is null || ingredient.Quantity <= 0) return null; material += p.SalePrice * ingredient.Quantity; }
        // The trading fee is the gross sale minus NetProceeds. For example, price 10 × 3 gives 30,
        // and a net of 27 makes the fee 3; with materials of 10 and an additional fee of 4, Net is
        // 27 − 10 − 4 = 13.
        var sale = output.SalePrice * r.OutputQuantity; var net = BrineVel.Core.TradingFee.NetProceeds(output.SalePrice, r.OutputQuantity);
        return new ManufactureResult(r, sale, sale - net, material, fee, net - material - fee, minutes);
    }
    public static ManufactureResult? ManufactureTopOne(IEnumerable<ManufactureRecipe> recipes, string station, int level, HistoricalPrices prices, bool byHour)
        => recipes.Where(r => r.Station == station).Select(r => Manufacture(r, level, prices)).OfType<ManufactureResult>()
            .OrderByDescending(r => byHour ? r.NetPerHour : r.Net).ThenBy(r => r.Recipe.Id, StringComparer.Ordinal).FirstOrDefault();

    public static PackResult? PackTopOne(AmmoPack pack, HistoricalPrices prices) {
        // One invalid or unpriced option discards the whole pack.
        if (pack.Options.Length == 0 || pack.Options.Any(o => o.Verification != "verified" || o.Quantity <= 0 || prices.Latest(o.ItemId) is null)) return null;
        return pack.Options.Select(o => new PackResult(pack, o, prices.Latest(o.ItemId)!.SalePrice, prices.Latest(o.ItemId)!.SalePrice * o.Quantity))
            .OrderByDescending(r => r.ChoiceValue).ThenBy(r => r.Option.ItemId, StringComparer.Ordinal).First();
    }
    public static decimal AdditionalPurchase(LoadoutCandidate candidate, IEnumerable<OwnedQuantity> owned) {
        if (HasNonMarketAcquisition(candidate)) return candidate.TotalCost;
        // Negative owned quantities count as zero.
        var available = owned.GroupBy(o => o.ItemId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Sum(o => Math.Max(0, o.Quantity)), StringComparer.Ordinal);
        decimal spend = candidate.TotalCost;
        foreach (var item in candidate.Items) {
            if (item.Quantity <= 0 || item.Price < 0) throw new InvalidDataException("loadout_item_invalid");
            // Owned stock is drawn down, so a repeated item id shares one pool. For example, with
            // a total of 100, an item priced 10 with quantity 3, and 2 owned, spend falls to 80.
            var usable = Math.Min(item.Quantity, available.GetValueOrDefault(item.Id));
            available[item.Id] = available.GetValueOrDefault(item.Id) - usable;
            spend -= item.Price * usable;
        }
        return Math.Max(0, spend);
    }
    public static bool HasNonMarketAcquisition(LoadoutCandidate candidate) => candidate.Items.Any(i => i.Acquisition != "market");
    public static LoadoutCandidate[] FilterBudget(LoadoutGroup group, decimal? budget, IEnumerable<OwnedQuantity> owned) {
        // Materialized once so each candidate's check reuses the same ownership list; a null
        // budget keeps every candidate.
        var ownership = owned.ToArray();
        return group.Candidates.Where(c => !budget.HasValue || AdditionalPurchase(c, ownership) <= budget.Value).ToArray();
    }
}
