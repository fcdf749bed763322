/*
 * Loads a price package from a directory by checking each layer against the one before: the
 * approval fixes the manifest hash, and the manifest fixes the payload's size and hash. The
 * manifest is read with a size cap, hashed, parsed strictly and checked for schema, identity
 * fields, timestamps and payload contract. Then prices.json from the same directory is read,
 * checked against the manifest, parsed, and validated item by item. Every rejection surfaces as a
 * PriceCatalogException with a short code, with JSON and I/O errors translated into codes. The
 * result is a snapshot holding an id-keyed entry map and a name-to-id index.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Core;

internal static class PriceCatalogLoader
{
    /// <summary>
    /// Both the manifest and the payload must declare exactly this version.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// 64 KiB, i.e. 65,536 bytes.
    /// </summary>
    private const long MaximumManifestBytes = 64L * 1024L;

    /// <summary>
    /// The manifest hash is checked before parsing, so only bytes matching the approval are
    /// deserialized; the payload hash is known only after the manifest is parsed. The now argument
    /// is used only to bound GeneratedAt.
    /// </summary>
    public static PriceCatalogSnapshot Load(
        string packageRoot,
        PricePackageApproval approval,
        DateTimeOffset now)
    {
        Validate(approval);
        if (string.IsNullOrWhiteSpace(packageRoot))
        {
            throw new PriceCatalogException("package_unavailable");
        }

        // Resolving a relative root against the current directory gives the path that the payload
        // location is compared with further down.
        var fullRoot = Path.GetFullPath(packageRoot);
        var manifestPath = Path.Combine(fullRoot, "manifest.json");
        var manifestBytes = ReadBounded(
            manifestPath,
            MaximumManifestBytes,
            "manifest_unavailable",
            "manifest_too_large");
        // The hash covers the raw bytes, so any change, even whitespace, fails.
        if (!HashMatches(manifestBytes, approval.ManifestSha256))
        {
            throw new PriceCatalogException("manifest_hash_mismatch");
        }

        PriceManifest manifest;
        try
        {
            // A JSON literal null deserializes to null and maps to the same code as malformed
            // JSON; the code thrown here is not caught by the JsonException handler.
            manifest = JsonSerializer.Deserialize<PriceManifest>(manifestBytes, Options())
                ?? throw new PriceCatalogException("manifest_invalid");
        }
        catch (JsonException)
        {
            throw new PriceCatalogException("manifest_invalid");
        }

        if (manifest.SchemaVersion != CurrentSchemaVersion)
        {
            throw new PriceCatalogException("schema_unsupported");
        }

        // Ordinal comparison is case-sensitive and exact.
        if (!StringComparer.Ordinal.Equals(manifest.SourceId, approval.SourceId) ||
            !StringComparer.Ordinal.Equals(manifest.Version, approval.Version) ||
            !StringComparer.Ordinal.Equals(
                manifest.LicenseApprovalId,
                approval.LicenseApprovalId))
        {
            throw new PriceCatalogException("approval_mismatch");
        }

        // Allows five minutes of clock skew: with now at 12:00, GeneratedAt 12:04 passes and 12:06
        // fails. ExpiresAt is only required to be later than GeneratedAt.
        if (manifest.GeneratedAt > now.AddMinutes(5) ||
            manifest.ExpiresAt <= manifest.GeneratedAt)
        {
            throw new PriceCatalogException("time_invalid");
        }

        // The payload must be named exactly prices.json, its size must fall in
        // 1..MaximumPayloadBytes, and its hash must be 64 hex characters.
        if (manifest.Payload is null ||
            !StringComparer.Ordinal.Equals(manifest.Payload.Path, "prices.json") ||
            manifest.Payload.SizeBytes <= 0 ||
            manifest.Payload.SizeBytes > approval.MaximumPayloadBytes ||
            !IsSha256(manifest.Payload.Sha256))
        {
            throw new PriceCatalogException("payload_contract_invalid");
        }

        var payloadPath = Path.GetFullPath(Path.Combine(fullRoot, manifest.Payload.Path));
        // The resolved payload must sit directly in the root: a root of C:\pkg\ trims to C:\pkg,
        // matching the directory of C:\pkg\prices.json.
        if (!StringComparer.OrdinalIgnoreCase.Equals(
                Path.GetDirectoryName(payloadPath),
                Path.TrimEndingDirectorySeparator(fullRoot)))
        {
            throw new PriceCatalogException("payload_path_invalid");
        }

        // Reading is capped by the approval's limit, and the exact manifest size is checked
        // afterwards.
        var payloadBytes = ReadBounded(
            payloadPath,
            approval.MaximumPayloadBytes,
            "payload_unavailable",
            "payload_too_large");
        // The size is checked before the hash so that a truncated or padded file gets its own
        // code.
        if (payloadBytes.LongLength != manifest.Payload.SizeBytes)
        {
            throw new PriceCatalogException("payload_size_mismatch");
        }

        if (!HashMatches(payloadBytes, manifest.Payload.Sha256))
        {
            throw new PriceCatalogException("payload_hash_mismatch");
        }

        PricePayload payload;
        try
        {
            payload = JsonSerializer.Deserialize<PricePayload>(payloadBytes, Options())
                ?? throw new PriceCatalogException("payload_invalid");
        }
        catch (JsonException)
        {
            throw new PriceCatalogException("payload_invalid");
        }

        // A null item list is rejected, but an empty array passes and yields an empty catalog.
        if (payload.SchemaVersion != CurrentSchemaVersion || payload.Items is null)
        {
            throw new PriceCatalogException("payload_schema_invalid");
        }

        // Ordinal keys make ids and names case-sensitive, so "Ammo" and "ammo" are distinct.
        var items = ImmutableDictionary.CreateBuilder<string, PriceEntry>(
            StringComparer.Ordinal);
        var nameIndex = ImmutableDictionary.CreateBuilder<string, string>(
            StringComparer.Ordinal);
        foreach (var item in payload.Items)
        {
            // Lengths are counted in UTF-16 code units.
            if (string.IsNullOrWhiteSpace(item.StableItemId) ||
                item.StableItemId.Length > 128 ||
                string.IsNullOrWhiteSpace(item.StandardName) ||
                item.StandardName.Length > 256)
            {
                throw new PriceCatalogException("item_identity_invalid");
            }

            if (item.SalePrice <= 0 ||
                item.SalePrice > 1_000_000_000_000m ||
                item.Cells <= 0 ||
                item.Cells > 1000 ||
                item.UnitValue <= 0)
            {
                throw new PriceCatalogException("item_value_invalid");
            }

            // For example, SalePrice 1000 and Cells 3 give 333.333…, which rounds to 333.3333; a
            // midpoint such as 0.50005 rounds up to 0.5001. Decimal equality ignores trailing
            // zeros, so 333.33330 also matches.
            var expectedUnitValue = decimal.Round(
                item.SalePrice / item.Cells,
                4,
                MidpointRounding.AwayFromZero);
            if (item.UnitValue != expectedUnitValue)
            {
                throw new PriceCatalogException("unit_value_mismatch");
            }

            var entry = new PriceEntry(
                item.StableItemId,
                item.StandardName,
                item.SalePrice,
                item.Cells,
                item.UnitValue);
            // A repeated id or a repeated name rejects the whole package, so no partial catalog is
            // returned.
            if (!items.TryAdd(item.StableItemId, entry) ||
                !nameIndex.TryAdd(item.StandardName, item.StableItemId))
            {
                throw new PriceCatalogException("item_duplicate");
            }
        }

        // The recorded hash is the manifest's value, which has already been matched against the
        // actual payload bytes.
        return new PriceCatalogSnapshot(
            new PriceDatasetIdentity(
                manifest.SchemaVersion,
                manifest.SourceId,
                manifest.Version,
                manifest.GeneratedAt,
                manifest.ExpiresAt,
                manifest.Payload.Sha256,
                manifest.LicenseApprovalId),
            items.ToImmutable(),
            nameIndex.ToImmutable());
    }

    /// <summary>
    /// Runs before any file access; a null approval throws ArgumentNullException rather than a
    /// coded exception.
    /// </summary>
    private static void Validate(PricePackageApproval approval)
    {
        ArgumentNullException.ThrowIfNull(approval);
        if (string.IsNullOrWhiteSpace(approval.SourceId) ||
            string.IsNullOrWhiteSpace(approval.Version) ||
            string.IsNullOrWhiteSpace(approval.LicenseApprovalId) ||
            !IsSha256(approval.ManifestSha256) ||
            approval.MaximumPayloadBytes <= 0)
        {
            throw new PriceCatalogException("approval_invalid");
        }
    }

    /// <summary>
    /// FileShare.Read blocks writers while the file is read. An empty file is reported with the
    /// missing code, and lengths above int.MaxValue are rejected because the buffer is an int-sized
    /// array.
    /// </summary>
    private static byte[] ReadBounded(
        string path,
        long limit,
        string missingCode,
        string largeCode)
    {
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            if (stream.Length <= 0)
            {
                throw new PriceCatalogException(missingCode);
            }

            if (stream.Length > limit || stream.Length > int.MaxValue)
            {
                throw new PriceCatalogException(largeCode);
            }

            var bytes = new byte[checked((int)stream.Length)];
            // If the file shrinks during the read, the resulting exception falls through to
            // price_read_failed.
            stream.ReadExactly(bytes);
            return bytes;
        }
        catch (PriceCatalogException)
        {
            throw;
        }
        catch (Exception) when (!File.Exists(path))
        {
            throw new PriceCatalogException(missingCode);
        }
        catch (Exception)
        {
            throw new PriceCatalogException("price_read_failed");
        }
    }

    /// <summary>
    /// Both hex strings are lowercased, so the case of the expected value does not matter;
    /// FixedTimeEquals returns false when the lengths differ.
    /// </summary>
    private static bool HashMatches(byte[] bytes, string expected)
    {
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(actual),
            Encoding.ASCII.GetBytes(expected.ToLowerInvariant()));
    }

    private static bool IsSha256(string? value)
    {
        // Null or wrong-length input fails; hex digits of either case are accepted.
        return value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// Names must match exactly, and unknown properties raise JsonException, which callers map to
    /// their invalid codes.
    /// </summary>
    private static JsonSerializerOptions Options()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };
    }

    /// <summary>
    /// Absent properties keep their defaults: a schema version of 0 fails the version check, and
    /// empty strings cannot match the non-blank approval fields.
    /// </summary>
    private sealed class PriceManifest
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("source_id")]
        public string SourceId { get; set; } = string.Empty;

        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("generated_at")]
        public DateTimeOffset GeneratedAt { get; set; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset ExpiresAt { get; set; }

        [JsonPropertyName("license_approval_id")]
        public string LicenseApprovalId { get; set; } = string.Empty;

        /// <summary>
        /// When this is absent it stays null and is rejected as payload_contract_invalid.
        /// </summary>
        [JsonPropertyName("payload")]
        public PayloadReference? Payload { get; set; }
    }

    private sealed class PayloadReference
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;

        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;
    }

    private sealed class PricePayload
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("items")]
        public PriceItem[]? Items { get; set; }
    }

    /// <summary>
    /// Missing numeric fields default to 0 and fail the value range checks.
    /// </summary>
    private sealed class PriceItem
    {
        [JsonPropertyName("stable_item_id")]
        public string StableItemId { get; set; } = string.Empty;

        [JsonPropertyName("standard_name")]
        public string StandardName { get; set; } = string.Empty;

        [JsonPropertyName("sale_price")]
        public decimal SalePrice { get; set; }

        [JsonPropertyName("cells")]
        public int Cells { get; set; }

        [JsonPropertyName("unit_value")]
        public decimal UnitValue { get; set; }
    }
}
