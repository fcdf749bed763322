/*
 * Immutable record holding one item's observed sale price together with its source, snapshot,
 * revision and validity details; nothing here computes or checks them.
 */
using BrineVel.Core;

namespace BrineVel.Economy;

/// <summary>
/// Record equality compares every positional value, so points that differ only in a count, status
/// or revision are unequal.
/// </summary>
public sealed record PriceHistoryPoint(
    string StableItemId,
    string StandardName,
    long SalePrice,
    DateTimeOffset ObservedAt,
    DateTimeOffset ExpiresAt,
    string SourceId,
    string SourceKind,
    string SnapshotId,
    long Revision,
    string SnapshotStatus,
    DateTimeOffset PublishedAt,
    string? CollectorBatchId,
    string? ObservationId,
    long RawSnapshotCopies,
    long PriceVariantCount,
    long ObservationVariantCount,
    bool UsableAsCurrentQuote,
    long FirstCarriedRevision,
    long LastCarriedRevision);
