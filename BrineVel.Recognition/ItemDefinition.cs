/*
 * Defines catalogue entries and their kinds; ItemDecisionPolicy matches evidence names against
 * them and checks kind against region and ammunition calibre.
 */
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

/// <summary>
/// For ammunition, Category supplies the calibre compared with visible calibre text.
/// </summary>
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
