/*
 * Describes switching one graded item's unit from FromUnit to ToUnit, citing a source.
 */
namespace BrineVel.Economy;

public sealed record ManufactureUnitCorrection(
    string ItemId,
    string Name,
    int Grade,
    string FromUnit,
    string ToUnit,
    string SourceUrl);
