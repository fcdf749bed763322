/*
 * Declares immutable records for crafting plans and steps, loadout snapshots, manufacture and pack
 * results, and owned item quantities. The records only carry data between other code, except
 * NetPerHour, which derives an hourly rate from Net and DurationSeconds.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Economy;

public record CraftingPlan(
    string Id,
    string Name,
    IReadOnlyList<CraftingStep> Steps,
    IReadOnlyDictionary<string, int> EffectiveRequiredItems,
    IReadOnlyDictionary<string, int> ShortfallRequiredItems,
    IReadOnlyDictionary<string, int> RemainingRemnant,
    decimal EstimatedTotalCost
);

public record CraftingStep(
    string? ParentRecipeId,
    string RecipeId,
    string TargetItemId,
    string TargetItemName,
    int Quantity,
    int Roll,
    int BatchCount,
    long DurationSecondsTotal,
    decimal Cost
);

public sealed record LoadoutGroup(
    string Name,
    LoadoutCandidate[] Candidates
);

public sealed record LoadoutSnapshot(
    int SchemaVersion,
    int Lv,
    string BatchId,
    DateTimeOffset FetchedAt,
    DateTimeOffset UpstreamAt,
    DateTimeOffset ExpiresAt,
    string CacheState,
    LoadoutGroup[] Groups
);

public sealed record ManufactureResult(
    ManufactureRecipe Recipe,
    decimal Gross,
    decimal SaleFee,
    decimal MaterialCost,
    decimal AdditionalFee,
    decimal Net,
    int DurationSeconds
)
{
    /// <summary>
    /// Scales Net to one hour. For example, a Net of 500 over 1800 seconds gives 500 * 3600 / 1800
    /// = 1000. A DurationSeconds of zero throws, because decimal division by zero raises
    /// DivideByZeroException.
    /// </summary>
    public decimal NetPerHour => Net * 3600 / DurationSeconds;
}

public sealed record PackResult(
    AmmoPack Pack,
    PackOption Option,
    decimal UnitPrice,
    decimal ChoiceValue
);

public sealed record OwnedQuantity(string ItemId, int Quantity);
