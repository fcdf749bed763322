using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Recognition;

public enum ItemKind
{
    Unknown,
    Weapon,
    Ammunition,
    Attachment,
    RigidContainer,
    SoftContainer
}

public enum ItemPricingUnit
{
    Unknown,
    Individual,
    /// <summary>
    /// The catalogued object is a complete bundle. A stackable bundle visibly carried
    /// by a player is still worth its catalogued value per carried unit.
    /// </summary>
    Pack
}

public sealed record ItemDefinition(
    string Name,
    string StableItemId,
    ItemKind Kind,
    string Category,
    ItemPricingUnit PricingUnit,
    int MaximumStack,
    int Width,
    int Height,
    int? Rarity,
    bool Tradable,
    ImmutableArray<string> VisibleNames = default);
