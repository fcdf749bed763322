/*
 * Immutable records describe items, timestamped sale-price quotes grouped into batches, and
 * manufacturing recipes whose ingredients refer to items by id.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Economy;

public sealed record EconomyItem(
    string Id,
    string? ExternalId,
    string Name,
    string Category,
    int Grade,
    string Unit);

public sealed record HistoricalQuote(
    string ItemId,
    decimal SalePrice,
    DateTimeOffset ObservedAt,
    string Source,
    string BatchId)
{
    /// <summary>
    /// System.Text.Json skips this property both ways, so a quote read from JSON has no expiry
    /// until code sets one through an initializer or with-expression.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? ExpiresAt { get; init; }
}

public sealed record HistoricalBatch(
    int SchemaVersion,
    string Mode,
    string BatchId,
    string Source,
    HistoricalQuote[] Quotes);

public sealed record Ingredient(string ItemId, int Quantity);

public sealed record ManufactureRecipe(
    string Id,
    string Station,
    string OutputId,
    int OutputQuantity,
    int RequiredLevel,
    Dictionary<int, int> DurationsByLevel,
    Ingredient[] Materials,
    decimal? AdditionalFee,
    string Verification,
    RuleEvidence[] Evidence);
