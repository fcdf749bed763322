/*
 * Groups a schema version with item, unit-correction, cash-price, exchange-rule and binding
 * arrays.
 */
namespace BrineVel.Economy;

public sealed record ManufacturePricingSupport(
    int SchemaVersion,
    EconomyItem[] Items,
    ManufactureUnitCorrection[] UnitCorrections,
    MilitarySupplyPrice[] CashPrices,
    MilitaryExchangeRule[] Exchanges,
    ManufactureItemBinding[] Bindings);
