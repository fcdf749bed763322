namespace BrineVel.Auth;

/// <summary>
/// Positional records, so instances compare equal when all their properties match.
/// </summary>
public sealed record ModelPackageDiscoveryResult(ModelPackageDescriptor Package, string EntityTag, bool NotModified);
public sealed record ModelDeliveryEndpoints(string CurrentPackagePath, string DownloadTicketPathTemplate);
