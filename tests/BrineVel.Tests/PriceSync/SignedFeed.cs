/*
 * Builds a fake price service for tests: `Publish` packs a price table (and optionally a delta)
 * into gzip packages. It then writes a manifest that lists each package's path, length and hash,
 * and signs the manifest with the feed's own key. It stores the signed delivery and the packages
 * in `Files` under the paths a client will ask for. `Respond` serves those paths to an
 * `HttpMessageHandler` and logs each request. `Verifier` gives the matching public key, so code
 * under test can check what `Publish` produced.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using BrineVel.PriceSync;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace BrineVel.Tests.PriceSync;

/// <summary>
/// A price feed made by the test: its own Ed25519 key, signed deliveries and gzip packages,
/// served through an HttpMessageHandler (no network).
/// </summary>
internal sealed class SignedFeed
{
    public const string Channel = "stable";
    /// <summary>
    /// A fresh random key is made for each feed, so one feed's signatures fail against another
    /// feed's verifier.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());
    public Dictionary<string, byte[]> Files { get; } = new();
    public HttpStatusCode ManifestStatus { get; set; } = HttpStatusCode.OK;
    public List<string> Requested { get; } = new();

    /// <summary>
    /// Registers the public key under id "k1", the same key id `Publish` puts in the delivery's
    /// signature block.
    /// </summary>
    public PackageVerifier Verifier() =>
        new(Channel, new Dictionary<string, byte[]> { ["k1"] = _key.GeneratePublicKey().GetEncoded() });

    /// <summary>
    /// For example, `Item(7, …)` gets id "df-tid-7" and expires exactly 24 hours after `observed`.
    /// </summary>
    public static PriceItem Item(int id, string name, long price, DateTimeOffset observed) =>
        new("df-tid-" + id, name, price, observed, observed.AddHours(24), "internal-market-screen-v1", "first_party_collector");

    /// <summary>Serves revision <paramref name="revision"/> whose table is <paramref name="items"/>, with an optional delta.</summary>
    public void Publish(long revision, PriceItem[] items, long deltaBase = 0, PriceItem[]? upserts = null, string[]? deletes = null,
        bool tamperSignature = false, bool tamperGzip = false)
    {
        // A new hyphenated GUID for each call puts each revision's packages under their own paths,
        // so an older revision's files stay where they were.
        var versionId = Guid.NewGuid().ToString("D");
        // `items` must not be empty, because `Max` and `Min` over an empty array of
        // `DateTimeOffset` throw.
        var generated = items.Max(i => i.ObservedAt);
        // Records the compressed length and the hash of the gzip bytes as they are now, before any
        // tampering below.
        PackageReference Reference(string type, byte[] gzip, long? baseRevision) => new(type,
            $"/api/v1/prices/snapshots/{versionId}/packages/v3/{type}", "application/gzip", "gzip", gzip.Length, PackageVerifier.Hash(gzip), baseRevision);
        var full = Gzip(PriceJson.Write(new FullPackage(3, "full", Channel, revision, generated, items)));
        // A delta is built only when `upserts` is given; a missing `deletes` becomes an empty
        // array.
        var delta = upserts is null ? null : Gzip(PriceJson.Write(new DeltaPackage(3, "delta", Channel, revision, generated, deltaBase, upserts, deletes ?? [])));
        var manifest = new Manifest(3, "price_delivery", versionId, Channel, revision, generated, items.Min(i => i.ExpiresAt),
            items.Max(i => i.ExpiresAt), items.Length, Reference("full", full, null), delta is null ? null! : Reference("delta", delta, deltaBase));
        // The manifest is written, parsed back, and canonicalized with the verifier's own routine,
        // so the signed bytes are the ones the verifier will rebuild.
        using var document = JsonDocument.Parse(PriceJson.Write(manifest));
        var canonical = PackageVerifier.Canonical(document.RootElement);
        var signature = TestSigning.Ed25519(_key, canonical);
        // Flipping one bit after signing leaves a signature that is well formed but wrong.
        if (tamperSignature) signature[0] ^= 1;
        // The last byte changes after its length and hash went into the signed manifest, so the
        // signature still checks but the download does not match.
        if (tamperGzip) full[^1] ^= 1;
        // The manifest is always stored at this path, and each later `Publish` replaces it.
        Files["/api/v3/manifest"] = PriceJson.Write(new Delivery("fresh", "", manifest, new Signature("Ed25519", "k1", Convert.ToBase64String(signature))));
        Files[manifest.Full.DownloadUrl] = full;
        if (delta is not null) Files[manifest.Delta.DownloadUrl] = delta;
    }

    public HttpResponseMessage Respond(HttpRequestMessage request)
    {
        var path = request.RequestUri!.AbsolutePath;
        Requested.Add(path);
        // Only the manifest path takes `ManifestStatus`; any path missing from `Files` still
        // answers 404, whatever that status is.
        var status = path == "/api/v3/manifest" ? ManifestStatus : HttpStatusCode.OK;
        if (!Files.TryGetValue(path, out var body)) status = HttpStatusCode.NotFound;
        // A body is sent only with 200, so a manifest served with `ManifestStatus` set to 503
        // arrives empty.
        return new HttpResponseMessage(status) { Content = new ByteArrayContent(status == HttpStatusCode.OK ? body! : []) };
    }

    private static byte[] Gzip(byte[] json)
    {
        using var output = new MemoryStream();
        // The braces dispose the `GZipStream` before `ToArray`, which flushes its remaining data
        // and trailer; without them the returned bytes would be cut short.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(json);
        return output.ToArray();
    }
}

/// <summary>
/// Keeps one token pair in memory; `Clear` sets it to null, and `Tokens` lets a test read what was
/// saved.
/// </summary>
internal sealed class MemoryCredentials(TokenPair? tokens) : ICredentialStore
{
    public TokenPair? Tokens { get; private set; } = tokens;
    public TokenPair? Load() => Tokens;
    public void Save(TokenPair tokens) => Tokens = tokens;
    public void Clear() => Tokens = null;
}
