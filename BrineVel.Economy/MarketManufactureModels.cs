/*
 * Records that price manufacturing. Each material's unit price comes from an exchange recipe
 * first, then a military supply price, then a market quote's sale price. Exchange batches spread
 * cash plus material costs over the output quantity, and the result record turns net profit into a
 * per-hour rate.
 */
using System.Text.Json;

namespace BrineVel.Economy;

public sealed record MilitaryExchangeCost(MilitaryExchangeRule Rule, ManufactureMaterialPrice[] Materials)
{
    public decimal BatchCost => Rule.CashCost + Materials.Sum(m => m.Cost);
    /// <summary>
    /// Example: cash cost 100 plus materials 200 with output quantity 3 gives 100 per unit; an
    /// output quantity of zero throws.
    /// </summary>
    public decimal UnitPrice => BatchCost / Rule.OutputQuantity;
}

public sealed record ManufactureReferenceQuote(
    string SourceItemId,
    string Name,
    int Grade,
    string Unit,
    decimal UnitPrice,
    DateTimeOffset ObservedAt,
    DateTimeOffset ExpiresAt,
    string SourceUrl)
{
    /// <summary>
    /// Identity fields must match the item exactly; observation may lie up to five minutes past
    /// now, and the validity window must be positive, unexpired and at most two hours.
    /// </summary>
    internal bool IsCurrent(EconomyItem item, DateTimeOffset now)
        => SourceItemId == item.Id
            && Name == item.Name
            && Grade == item.Grade
            && Unit == item.Unit
            && UnitPrice > 0
            && ObservedAt <= now.AddMinutes(5)
            && ExpiresAt > now
            && ExpiresAt > ObservedAt
            && ExpiresAt - ObservedAt <= TimeSpan.FromHours(2);
}

public sealed record ManufactureMaterialPrice(
    EconomyItem Item,
    int Quantity,
    HistoricalQuote? Quote,
    MilitarySupplyPrice? MilitarySupply = null,
    MilitaryExchangeCost? Exchange = null)
{
    /// <summary>
    /// With no exchange, supply or quote, this throws rather than pricing the material at zero.
    /// </summary>
    public decimal UnitPrice => Exchange?.UnitPrice
        ?? MilitarySupply?.UnitPrice
        ?? (Quote ?? throw new InvalidOperationException("manufacture_material_cost_missing")).SalePrice;
    public decimal Cost => UnitPrice * Quantity;
}

public sealed record MarketManufactureResult(ManufactureRecipe Recipe, EconomyItem Output, HistoricalQuote OutputQuote, ManufactureMaterialPrice[] Materials,
    decimal Gross, decimal SaleFee, decimal MaterialCost, decimal? AdditionalFee, decimal Net, int DurationSeconds, ManufactureReferenceQuote? OutputReference = null)
{
    /// <summary>
    /// Example: net 120 over 1800 seconds gives 240 per hour; zero duration throws.
    /// </summary>
    public decimal NetPerHour => Net * 3600 / DurationSeconds;
    public bool ExcludesAdditionalFee => AdditionalFee is null;
}
