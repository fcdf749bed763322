/*
 * Declares price states and the units in which label prices are expressed.
 */
using System.Collections.Immutable;

namespace BrineVel.Core;

public enum PriceState
{
    Fresh,
    Stale,
    Missing,
    Invalid,
    Unavailable,
    Partial
}

public enum LabelPriceUnit
{
    Item,
    Cell,
    Round,
    AmmunitionGroup
}
