/*
 * Decides which model package the client should run and gets a session for it. The descriptor
 * comes from the account service, which is sent a cached entity tag so that an unchanged release
 * reuses the cached descriptor. Every descriptor must pass the approval predicate. The caller
 * first gets a chance to reuse stored material through tryUseStored. Only when that returns null
 * is the package staged through the download store and activated from the staged path.
 */
using BrineVel.Auth;

namespace BrineVel.App;

internal sealed record CurrentModelUpdateResult<TSession>(
    ModelPackageDescriptor Descriptor,
    ModelPackageDownloadReceipt Download,
    TSession Session,
    ModelDeliverySource Source)
    where TSession : class, IDisposable;

internal sealed class CurrentModelUpdateCoordinator
{
    private readonly ProductAccountSession session;
    private readonly EncryptedModelDownloadStore downloads;
    private readonly Func<ModelPackageDescriptor, bool> descriptorAllowed;

    public CurrentModelUpdateCoordinator(
        ProductAccountSession session,
        EncryptedModelDownloadStore downloads,
        Func<ModelPackageDescriptor, bool> descriptorAllowed)
    {
        this.session = session;
        this.downloads = downloads;
        this.descriptorAllowed = descriptorAllowed;
    }

    public async Task<CurrentModelUpdateResult<TSession>> CheckAndActivateAsync<TSession>(
        Func<ModelPackageDescriptor, CancellationToken, Task<TSession?>> tryUseStored,
        Func<string, CancellationToken, Task<TSession>> activateDownloaded,
        IProgress<ModelPackageDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
        where TSession : class, IDisposable
    {
        ArgumentNullException.ThrowIfNull(tryUseStored);
        ArgumentNullException.ThrowIfNull(activateDownloaded);

        ModelPackageDiscoveryCache? cached;
        try
        {
            // An unreadable cache counts as absent, so no entity tag is sent.
            cached = downloads.ReadDiscoveryCache();
        }
        catch (InvalidDataException)
        {
            cached = null;
        }

        var discovery = await session.GetCurrentModelPackageAsync(
            cached?.EntityTag,
            cancellationToken).ConfigureAwait(false);
        ModelPackageDescriptor descriptor;
        if (discovery.NotModified)
        {
            // A not-modified answer is usable only with a cached descriptor to fall back on.
            descriptor = cached?.Descriptor
                ?? throw new ProductAccountException(
                    "model_package_cache_missing",
                    "服务器发布未变化，但本地缺少可用于修复的模型发布身份，请重新检查更新。");
        }
        else
        {
            descriptor = discovery.Package
                ?? throw new ProductAccountException(
                    "model_package_descriptor_invalid",
                    "账号服务没有返回模型发布信息。");
            // Approved before caching, so a rejected descriptor is never written to the discovery
            // cache.
            RequireApproved(descriptor);
            downloads.SaveDiscoveryCache(
                new ModelPackageDiscoveryCache(descriptor, discovery.EntityTag));
        }

        // Repeated for the cached path, where a descriptor saved earlier may no longer satisfy the
        // predicate.
        RequireApproved(descriptor);
        var stored = await tryUseStored(descriptor, cancellationToken).ConfigureAwait(false);
        if (stored is not null)
        {
            // Without staging, the receipt is built from the descriptor's size and lower-cased
            // hash, with 0 as its last value.
            return new(
                descriptor,
                new(
                    descriptor.SizeBytes,
                    descriptor.Sha256.ToLowerInvariant(),
                    0),
                stored,
                ModelDeliverySource.StoredActivation);
        }

        var staged = await downloads.StageAsync(
            session,
            descriptor,
            progress,
            cancellationToken).ConfigureAwait(false);
        var activated = await activateDownloaded(staged.Path, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            downloads.Release(staged);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Activation already succeeded; a leftover staged archive is harmless.
        }
        return new(
            descriptor,
            staged.Receipt,
            activated,
            staged.ReusedVerifiedDownload
                ? ModelDeliverySource.VerifiedDownloadCache
                : ModelDeliverySource.NetworkDownload);
    }

    private void RequireApproved(ModelPackageDescriptor descriptor)
    {
        if (!descriptorAllowed(descriptor))
        {
            throw new ProductAccountException(
                "model_package_not_approved",
                "模型包不在当前客户端批准范围内。");
        }
    }
}
