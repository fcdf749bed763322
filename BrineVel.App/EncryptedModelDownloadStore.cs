using System.Security.Cryptography;
using System.Text.Json;
using BrineVel.Auth;

namespace BrineVel.App;

/// <summary>
/// Local side of model delivery: the last discovery answer with its entity tag, and downloaded
/// encrypted packages staged as <c>downloads/&lt;package id&gt;-&lt;sha256&gt;.zip</c> until activation.
/// </summary>
internal sealed class EncryptedModelDownloadStore
{
    private readonly string _root;
    private readonly string _discoveryPath;

    public EncryptedModelDownloadStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.GetFullPath(root);
        _discoveryPath = Path.Combine(_root, "discovery-cache.json");
    }

    /// <summary>Null when nothing was saved; a damaged file throws InvalidDataException.</summary>
    public ModelPackageDiscoveryCache? ReadDiscoveryCache()
    {
        if (!File.Exists(_discoveryPath)) return null;
        try
        {
            return JsonSerializer.Deserialize<ModelPackageDiscoveryCache>(File.ReadAllBytes(_discoveryPath))
                ?? throw new InvalidDataException("模型发布缓存为空。");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("模型发布缓存损坏。", exception);
        }
    }

    public void SaveDiscoveryCache(ModelPackageDiscoveryCache cache)
    {
        Directory.CreateDirectory(_root);
        var temp = _discoveryPath + ".new";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(cache));
        File.Move(temp, _discoveryPath, overwrite: true);
    }

    /// <summary>
    /// Reuses a staged file whose size and SHA-256 match the descriptor (left by an activation that
    /// failed); otherwise downloads through the session into a side file, which an interrupted
    /// download resumes, and moves it in place.
    /// </summary>
    public async Task<StagedEncryptedModelPackage> StageAsync(
        ProductAccountSession session,
        ModelPackageDescriptor descriptor,
        IProgress<ModelPackageDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var directory = Path.Combine(_root, "downloads");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{descriptor.PackageId}-{descriptor.Sha256.ToLowerInvariant()}.zip");
        if (File.Exists(path) && await MatchesAsync(path, descriptor, cancellationToken).ConfigureAwait(false))
        {
            return new(path, descriptor, new(descriptor.SizeBytes, descriptor.Sha256.ToLowerInvariant(), 0), true);
        }

        var partial = path + ".part";
        ModelPackageDownloadReceipt receipt;
        await using (var destination = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            receipt = await session.DownloadModelPackageAsync(descriptor, destination, progress, cancellationToken).ConfigureAwait(false);
        }
        // The session has checked size and SHA-256 of the written bytes before it hands the receipt.
        File.Move(partial, path, overwrite: true);
        return new(path, descriptor, receipt, false);
    }

    public void Release(StagedEncryptedModelPackage staged)
    {
        if (File.Exists(staged.Path)) File.Delete(staged.Path);
    }

    private static async Task<bool> MatchesAsync(string path, ModelPackageDescriptor descriptor, CancellationToken cancellationToken)
    {
        if (new FileInfo(path).Length != descriptor.SizeBytes) return false;
        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        return string.Equals(hash, descriptor.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
