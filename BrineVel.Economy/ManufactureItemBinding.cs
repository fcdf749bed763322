/*
 * Immutable record linking a source item's id, name, grade and unit to a market item, with
 * evidence fields.
 */
namespace BrineVel.Economy;

public sealed record ManufactureItemBinding(
    string SourceItemId,
    string SourceName,
    int SourceGrade,
    string Unit,
    string MarketId,
    string MarketName,
    int MarketGrade,
    string SourceObjectId,
    string Condition,
    string SourceUrl,
    string EvidenceNote);
