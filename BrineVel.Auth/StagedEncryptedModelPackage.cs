/*
 * Plain records carrying a staged package's path, descriptor and download receipt, plus a cached
 * descriptor with its entity tag.
 */
namespace BrineVel.Auth;

public sealed record StagedEncryptedModelPackage(
    string Path,
    ModelPackageDescriptor Descriptor,
    ModelPackageDownloadReceipt Receipt,
    bool ReusedVerifiedDownload);

public sealed record ModelPackageDiscoveryCache(
    ModelPackageDescriptor Descriptor,
    string? EntityTag);
