/*
 * Immutable records describe a JSON-serialized economy catalog of items, recipes and ammo packs,
 * plus loadout candidates built from priced items.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Economy;
public sealed record PackOption(string ItemId, int Quantity, string Verification);
public sealed record AmmoPack(string Id, string Name, string Region, string Season, string Version, PackOption[] Options, RuleEvidence[] Evidence);
    public sealed record EconomyCatalog(int SchemaVersion, string RulesVersion, EconomyItem[] Items, ManufactureRecipe[] Recipes, AmmoPack[] Packs)
    {
        /// <summary>
        /// JsonIgnore keeps this property and ManufactureReferences out of System.Text.Json reading
        /// and writing, so their values must be assigned after deserializing.
        /// </summary>
        [JsonIgnore]
        public EconomyCatalog? ManufactureRules { get; init; }

        /// <summary>
        /// Starts as an empty array, not null, and has a setter, so it can be replaced after
        /// construction.
        /// </summary>
        [JsonIgnore]
        public ManufactureReferenceQuote[] ManufactureReferences { get; set; } = Array.Empty<ManufactureReferenceQuote>();
    }
public sealed record LoadoutItem(string Id, string Name, string Slot, int Quantity, decimal Price, decimal? PriceDelta, string Acquisition, string? AcquisitionNote);
public sealed record LoadoutCandidate(string Id, string Name, decimal TotalReadiness, decimal TotalCost, LoadoutItem[] Items);
