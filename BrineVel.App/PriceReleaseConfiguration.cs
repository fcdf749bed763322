using System.Text.Json;
using BrineVel.PriceSync;

namespace BrineVel.App;

/// <summary>
/// The signed price feed this build trusts, read from price-sync.json beside the executable: the
/// channel, the signing key id and its base64 Ed25519 public key.
/// </summary>
internal sealed record PriceReleaseConfiguration(string Channel, string KeyId, string PublicKeyBase64)
{
    private const int MaximumBytes = 4096;

    /// <summary>
    /// Throws a PriceSyncException with the release_config_* code PriceStatusMessageMapper
    /// describes; the key itself is judged by PackageVerifier.
    /// </summary>
    internal static PriceReleaseConfiguration Load(string path)
    {
        FileInfo file = new(path);
        if (!file.Exists) throw new PriceSyncException("release_config_missing");
        if (file.Length is <= 0 or > MaximumBytes) throw new PriceSyncException("release_config_size_invalid");
        try
        {
            var release = PriceJson.Read<PriceReleaseConfiguration>(File.ReadAllBytes(path));
            return release is { Channel: not null, KeyId: not null, PublicKeyBase64: not null } ? release
                : throw new PriceSyncException("release_config_invalid");
        }
        catch (JsonException) { throw new PriceSyncException("release_config_invalid"); }
    }
}
