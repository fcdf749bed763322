/*
 * Enumerations for how current a price snapshot is and how it was accessed.
 */
namespace BrineVel.PriceSync;
public enum Freshness { Unavailable, Fresh, Partial, Stale }
public enum PriceAccessMode { Authenticated, AnonymousReadOnly }
