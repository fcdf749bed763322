/*
 * Net proceeds keep 87% of price times quantity, rounded away from zero to whole units: a price of
 * 15 with quantity 1 gives 13.05, which becomes 13.
 */
namespace BrineVel.Core;

public static class TradingFee
{
    public static decimal NetProceeds(decimal originalUnitPrice, int quantity) =>
        originalUnitPrice <= 0 || quantity is < 1 or > 999
            ? throw new ArgumentOutOfRangeException(nameof(quantity))
            : decimal.Round(originalUnitPrice * quantity * 0.87m, 0, MidpointRounding.AwayFromZero);

    public static readonly decimal Rate = 0.13m;
}
