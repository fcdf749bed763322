/*
 * Required client version plus optional model, package and price-revision values.
 */
namespace BrineVel.ClientObservability;
public sealed record ObservationVersions(string ClientVersion, string? ModelVersion, string? ModelPackageId, int? PriceRevision);
