/*
 * Two immutable positional records describe one page of price history and a read result that wraps
 * it.
 */
using System;

namespace BrineVel.Economy;

/// <summary>
/// Record equality compares the array members by reference, so pages holding equal but separate
/// arrays are not equal.
/// </summary>
public sealed record PriceHistoryPage(
    int SchemaVersion,
    bool HistoricalOnly,
    string Channel,
    string StableItemId,
    string StandardName,
    DateTimeOffset RequestedFrom,
    DateTimeOffset RequestedTo,
    DateTimeOffset CheckedAt,
    long? AnchorRevision,
    DateTimeOffset? ActualFirstObservedAt,
    DateTimeOffset? ActualLastObservedAt,
    int SnapshotRetentionDays,
    bool RetentionTruncated,
    int Count,
    bool HasMore,
    string? NextCursor,
    PriceHistoryPoint[] Points,
    PriceHistoryRetention RetentionBoundary,
    PriceHistoryGap[] Gaps);

/// <summary>
/// Points here is separate from Metadata.Points, and nothing here ties the two together.
/// </summary>
public sealed record PriceHistoryRead(
    PriceHistoryPage Metadata,
    PriceHistoryPoint[] Points,
    PriceHistorySeries Series);
