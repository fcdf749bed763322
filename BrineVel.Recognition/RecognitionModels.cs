using System.Collections.Immutable;

namespace BrineVel.Recognition;

/// <summary>
/// NonItem regions reject every proposal placed in them; Unknown (a region whose use is not known)
/// constrains no item kind.
/// </summary>
public enum InventoryRegionKind { Inventory, Weapon, Attachment, Ammunition, NonItem, Unknown }
public enum ItemPricingUnit { Item, Round }
/// <summary>
/// Only Occupied lets a surface group produce a winner.
/// </summary>
public enum ItemOccupancy { Occupied, Empty, Placeholder, Occluded, Uncertain }
public enum IdentityEvidenceSource { Classifier, ExactText, AliasText, AmmunitionText, PartialText }
