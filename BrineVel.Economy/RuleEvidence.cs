/*
 * Holds the provenance and decision recorded for an economy rule.
 */
namespace BrineVel.Economy;

public sealed record RuleEvidence(string SourceUrl, string IndependentSource, DateTimeOffset CollectedAt, string Region, string Season, string Version, string Decision);
