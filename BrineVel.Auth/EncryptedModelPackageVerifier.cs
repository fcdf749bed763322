/*
 * Admits a signed, versioned model package delivered as a ZIP, checking the archive layout, an
 * Ed25519 signature over the manifest and the manifest's contract before reporting the package as
 * verified. VerifyZip hashes the whole file, reads the manifest and signature entries with size
 * caps, and verifies the signature over the raw manifest bytes before parsing them. It then
 * validates the parsed fields, digests each ciphertext entry, and re-hashes the file to detect
 * changes made during verification. The result carries the manifest, its files keyed by artifact
 * id and both hashes. DecryptedModelBundle holds plaintext artifacts and zeroes them on disposal.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BrineVel.Auth;

/// <summary>
/// Signature envelope read from the signature entry; Validate requires algorithm "Ed25519", a key
/// id matching the identifier pattern, and canonical base64 of exactly 64 bytes (88 characters).
/// </summary>
public sealed record EncryptedPackageSignature(
    [property: System.Text.Json.Serialization.JsonPropertyName("algorithm")] string Algorithm,
    [property: System.Text.Json.Serialization.JsonPropertyName("key_id")] string KeyId,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature_base64")] string SignatureBase64);

/// <summary>A verified package admission for one package path.</summary>
public sealed class VerifiedEncryptedPackage
{
    /// <summary>
    /// Internal, so only the verifier creates instances, and only after every check in VerifyZip
    /// has passed.
    /// </summary>
    internal VerifiedEncryptedPackage(
        string packagePath,
        EncryptedPackageManifest manifest,
        IReadOnlyDictionary<string, EncryptedPackageFile> files,
        string manifestSha256,
        string packageSha256)
    {
        PackagePath = packagePath;
        Manifest = manifest;
        Files = files;
        ManifestSha256 = manifestSha256;
        PackageSha256 = packageSha256;
    }
    public string PackagePath { get; }
    public EncryptedPackageManifest Manifest { get; }
    public IReadOnlyDictionary<string, EncryptedPackageFile> Files { get; }
    /// <summary>
    /// Builds a new array from the keys on every read, so callers get a snapshot.
    /// </summary>
    public IReadOnlyCollection<string> ArtifactIds => Files.Keys.ToArray();
    /// <summary>
    /// Lowercase hex SHA-256 of the exact signed manifest bytes.
    /// </summary>
    public string ManifestSha256 { get; }
    /// <summary>
    /// Lowercase hex SHA-256 of the whole archive, taken after verification and equal to the hash
    /// taken before it.
    /// </summary>
    public string PackageSha256 { get; }
}

/// <summary>
/// Verifies signed, versioned AES-GCM model packages.
/// </summary>
public sealed partial class EncryptedModelPackageVerifier
{
    public const string ManifestFileName = "package-manifest.json";
    public const string SignatureFileName = "package-manifest.sig";
    public const string ArtifactType = "encrypted_model_package";
    public const string EncryptionAlgorithm = "AES-256-GCM";
    public const string SignatureAlgorithm = "Ed25519";
    /// <summary>
    /// With at least two artifacts required, valid manifests list between 2 and 64 files.
    /// </summary>
    public const int MaximumArtifactCount = 64;
    public const long MaximumArtifactBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// 2 GiB for ciphertext plus 5 MiB for the manifest, signature and ZIP structure: 2,147,483,648
    /// + 5,242,880 = 2,152,726,528 bytes.
    /// </summary>
    public const long MaximumArchiveBytes = MaximumArtifactBytes * 2 + 5L * 1024L * 1024L;
    public const int MaximumManifestBytes = 512 * 1024;
    public const int MaximumSignatureBytes = 4 * 1024;

    /// <summary>
    /// Prepended to the manifest bytes before Ed25519 verification, so a signature counts only for
    /// a message that starts with this prefix and its NUL terminator.
    /// </summary>
    internal static readonly byte[] SignatureDomain =
        "BrineVel-Model-Manifest-v1\0"u8.ToArray();
    internal static readonly byte[] ArtifactAadDomain =
        "BrineVel:model-artifact:v1\0"u8.ToArray();
    /// <summary>
    /// Key id to 32-byte Ed25519 public key, compared ordinally; the verifier holds its own copies
    /// of the key bytes.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> trustedKeys;
    /// <summary>
    /// Compared against each manifest's minimum_client_version.
    /// </summary>
    private readonly string clientVersion;

    public EncryptedModelPackageVerifier(
        IReadOnlyDictionary<string, byte[]> publicKeys,
        string clientVersion)
    {
        ArgumentNullException.ThrowIfNull(publicKeys);
        // An empty trust root would make every package fail, so it is rejected at construction.
        if (publicKeys.Count == 0)
            throw new ArgumentException("模型发布信任根为空。", nameof(publicKeys));
        // Key ids must match the identifier pattern, so the keys here use the same rules as the
        // key_id in a signature.
        trustedKeys = publicKeys.ToDictionary(
            entry => Validated(entry.Key, "发布密钥标识"),
            entry =>
            {
                // Ed25519 public keys are exactly 32 bytes; null or other lengths are rejected.
                if (entry.Value is null || entry.Value.Length != 32)
                    throw new ArgumentException("Ed25519 发布公钥无效。", nameof(publicKeys));
                // Copies the array so later changes to the caller's buffer cannot alter a trusted
                // key.
                return entry.Value.ToArray();
            },
            StringComparer.Ordinal);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientVersion);
        if (!SemanticVersion.IsValid(clientVersion))
            throw new ArgumentException("客户端版本必须符合严格 SemVer 2.0.0。", nameof(clientVersion));
        this.clientVersion = clientVersion;
    }

    /// <summary>
    /// Returns a VerifiedEncryptedPackage only when every check passes; any failure throws, mostly
    /// as CryptographicException.
    /// </summary>
    public VerifiedEncryptedPackage VerifyZip(string packagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        var fullPath = Path.GetFullPath(packagePath);
        // Reparse points are refused, so the path checked here cannot redirect to another file.
        if (!File.Exists(fullPath) ||
            File.GetAttributes(fullPath).HasFlag(FileAttributes.ReparsePoint))
            throw new CryptographicException("Package v1 ZIP 不存在或是重解析点。");
        var fileInfo = new FileInfo(fullPath);
        if (fileInfo.Length <= 0 || fileInfo.Length > MaximumArchiveBytes)
            throw new CryptographicException("Package v1 ZIP 大小无效。");
        // Compared with a second hash at the end to detect changes to the file during
        // verification.
        var initialSha256 = Sha256(fullPath);
        // The entry names returned by the inspector form the reference list that the ZipArchive
        // view and the manifest must both match.
        var entries = CanonicalZipInspector
            .Inspect(fullPath, MaximumArchiveBytes).Select(entry => entry.Name).ToArray();
        if (entries.Distinct(StringComparer.Ordinal).Count() != entries.Length)
            throw new CryptographicException("Package v1 ZIP 包含重复路径。");
        // The manifest must be the first entry and the signature the second; later code reads
        // entries by these positions.
        if (entries[0] != ManifestFileName || entries[1] != SignatureFileName)
            throw new CryptographicException("Package v1 ZIP 条目顺序无效。");

        byte[] manifestBytes, signatureBytes;
        using (var fileStream = new FileStream(
            fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var zip = new ZipArchive(
            fileStream, ZipArchiveMode.Read, false, Encoding.ASCII))
        {
            var zipEntries = zip.Entries.ToArray();
            // Two parsers must agree on count, order and names, so an archive that reads
            // differently under each is rejected.
            if (zipEntries.Length != entries.Length ||
                !zipEntries.Select(entry => entry.FullName).SequenceEqual(
                    entries, StringComparer.Ordinal))
                throw new CryptographicException("Package v1 ZIP 中央目录解释不一致。");
            // Both entries are read into memory inside the using block, so the archive is closed
            // before any parsing.
            manifestBytes = Bounded(zipEntries[0], MaximumManifestBytes, "模型包清单");
            signatureBytes = Bounded(
                zipEntries[1], MaximumSignatureBytes, "模型包签名");
        }
        try
        {
            // Only the small envelope is parsed before signature checking; the manifest stays raw
            // bytes until its signature verifies.
            var signature = CanonicalJson.Parse<EncryptedPackageSignature>(
                signatureBytes, MaximumSignatureBytes, "模型包签名封套");
            Validate(signature);
            // A well-formed envelope naming an unknown key id fails here, before any cryptographic
            // work.
            if (!trustedKeys.TryGetValue(signature.KeyId, out var publicKey))
                throw new CryptographicException("模型发布签名密钥不受信任。");
            Verify(
                publicKey, manifestBytes,
                Base64Exactly(signature.SignatureBase64, 64, "签名"));
            // Parsing happens only on bytes whose signature has already verified.
            var manifest = CanonicalJson.Parse<EncryptedPackageManifest>(
                manifestBytes, MaximumManifestBytes, "模型包清单");
            Validate(manifest);
            // Binds the manifest to the key that signed it, so a manifest naming one key cannot
            // pass under another trusted key.
            if (!string.Equals(manifest.SigningKeyId, signature.KeyId, StringComparison.Ordinal))
                throw new CryptographicException("模型包清单与签名封套 key ID 不一致。");

            // For three files the archive must list exactly: manifest, signature,
            // payload/0001.enc, payload/0002.enc, payload/0003.enc.
            var expectedEntries = new[] { ManifestFileName, SignatureFileName }
                .Concat(manifest.Files.Select(file => file.CiphertextPath)).ToArray();
            if (!entries.SequenceEqual(expectedEntries, StringComparer.Ordinal))
                throw new CryptographicException("Package v1 ZIP 包含缺失、多余或乱序条目。");
            // Reopens the archive and relies on the order just confirmed, with ciphertext entries
            // starting at position 2.
            VerifyCiphertextDigests(fullPath, manifest.Files);
            var filesById = manifest.Files.ToDictionary(file => file.ArtifactId, file => file, StringComparer.Ordinal);
            var finalSha256 = Sha256(fullPath);
            // Both hash and length must match the values from the start, otherwise the verified
            // bytes might not be what later code reads.
            if (!string.Equals(initialSha256, finalSha256, StringComparison.Ordinal) ||
                new FileInfo(fullPath).Length != fileInfo.Length)
                throw new CryptographicException("Package v1 ZIP 在验证期间发生变化。");
            return new VerifiedEncryptedPackage(
                fullPath, manifest,
                new ReadOnlyDictionary<string, EncryptedPackageFile>(filesById),
                Sha256(manifestBytes), finalSha256);
        }
        finally
        {
            // Manifest and signature buffers are zeroed on success and on failure alike.
            CryptographicOperations.ZeroMemory(manifestBytes);
            CryptographicOperations.ZeroMemory(signatureBytes);
        }
    }

    private static void Validate(EncryptedPackageSignature signature)
    {
        if (!string.Equals(signature.Algorithm, SignatureAlgorithm, StringComparison.Ordinal))
            throw new CryptographicException("模型包签名算法无效。");
        Validated(signature.KeyId, "签名密钥标识");
        // Decodes only to check encoding and length, then discards the bytes; Verify decodes the
        // signature again.
        CryptographicOperations.ZeroMemory(
            Base64Exactly(signature.SignatureBase64, 64, "签名"));
    }

    private void Validate(EncryptedPackageManifest manifest)
    {
        if (manifest.SchemaVersion != 1 ||
            !string.Equals(manifest.ArtifactType, ArtifactType, StringComparison.Ordinal))
            throw new CryptographicException("模型包 schema 或 artifact_type 无效。");
        Validated(manifest.PackageId, "package_id");
        SemanticStrict(manifest.PackageVersion, "package_version");
        // Model versions allow 1 to 80 characters and, unlike identifiers, a '+'.
        if (!ModelVersionRegex().IsMatch(manifest.ModelVersion ?? string.Empty))
            throw new CryptographicException("模型版本无效。");
        // The regex fixes the shape and the exact parse rejects impossible values; a month of 13
        // passes the regex but fails the parse.
        if (!CreatedAtRegex().IsMatch(manifest.CreatedAt ?? string.Empty) ||
            !DateTimeOffset.TryParseExact(
                manifest.CreatedAt, ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFF'Z'"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out _))
            throw new CryptographicException("模型包创建时间无效。");
        Validated(manifest.SigningKeyId, "signing_key_id");
        if (manifest.Compatibility is null || manifest.Encryption is null || manifest.Files is null)
            throw new CryptographicException("模型包契约缺失。");
        Validate(manifest.Compatibility);
        Validate(manifest.Encryption);
        // Signing and data-encryption key ids must differ.
        if (manifest.SigningKeyId == manifest.Encryption.DekKeyId)
            throw new CryptographicException("模型发布签名 key ID 与 DEK key ID 不得复用。");
        Validate(manifest.Files);
    }

    private void Validate(EncryptedPackageCompatibility compatibility)
    {
        SemanticStrict(compatibility.MinimumClientVersion, "minimum_client_version");
        // The package states the minimum client version; a client older than that is refused here.
        if (!SemanticVersion.IsAtLeast(clientVersion, compatibility.MinimumClientVersion))
            throw new CryptographicException("客户端版本低于模型包最低要求。");
        Validated(compatibility.ModelContractVersion, "model_contract_version");
        Validated(compatibility.InputContractVersion, "input_contract_version");
        Validated(compatibility.OutputContractVersion, "output_contract_version");
        // Class count must fall in 1..100000 inclusive.
        if (compatibility.ClassCount is < 1 or > 100000)
            throw new CryptographicException("模型类别数无效。");
    }

    private static void Validate(EncryptedPackageEncryption encryption)
    {
        // Fixes AES-256-GCM with a 12-byte nonce, a 16-byte tag and AAD version 1; any other value
        // rejects the package.
        if (!string.Equals(encryption.Algorithm, EncryptionAlgorithm, StringComparison.Ordinal) ||
            encryption.NonceBytes != 12 || encryption.TagBytes != 16 || encryption.AadVersion != 1)
            throw new CryptographicException("模型包加密契约无效。");
        Validated(encryption.DekKeyId, "dek_key_id");
    }

    private static void Validate(EncryptedPackageFile[] files)
    {
        // Two to 64 files, matching the required model and class_map roles plus at most 62 more.
        if (files.Length is < 2 or > MaximumArtifactCount)
            throw new CryptographicException("模型包 artifact 数量无效。");
        var artifactIds = new HashSet<string>(StringComparer.Ordinal);
        var ciphertextPaths = new HashSet<string>(StringComparer.Ordinal);
        var nonces = new HashSet<string>(StringComparer.Ordinal);
        var roles = new HashSet<string>(StringComparer.Ordinal);
        // Tracks the previous id so ids must increase strictly in ordinal order; "a","b" passes,
        // while "b","a" and "a","a" fail.
        string previousArtifactId = null;
        long totalCiphertextBytes = 0;
        for (var index = 0; index < files.Length; index++)
        {
            var file = files[index] ??
                       throw new CryptographicException("模型包 artifact 为空。");
            Validated(file.ArtifactId, "artifact_id");
            if (!artifactIds.Add(file.ArtifactId) ||
                previousArtifactId is not null && string.CompareOrdinal(previousArtifactId, file.ArtifactId) >= 0)
                throw new CryptographicException("模型包 artifact ID 重复或未严格排序。");
            previousArtifactId = file.ArtifactId;
            // Only three roles are accepted; a role may repeat, but model and class_map must each
            // appear at least once.
            if (file.Role is not ("model" or "class_map" or "config"))
                throw new CryptographicException("模型包 artifact role 无效。");
            roles.Add(file.Role);
            // Paths are fixed by position: index 0 must be payload/0001.enc and index 11
            // payload/0012.enc.
            var expectedPath = $"payload/{index + 1:0000}.enc";
            if (!string.Equals(file.CiphertextPath, expectedPath, StringComparison.Ordinal) ||
                !ciphertextPaths.Add(file.CiphertextPath))
                throw new CryptographicException("模型包密文路径无效。");
            // GCM ciphertext is as long as its plaintext because the tag is stored separately, so
            // the two sizes must be equal.
            if (file.CiphertextSizeBytes <= 0 ||
                file.CiphertextSizeBytes > MaximumArtifactBytes ||
                file.PlaintextSizeBytes != file.CiphertextSizeBytes)
                throw new CryptographicException("AES-GCM ciphertext/plaintext 大小契约无效。");
            // Running total is capped at 2 GiB; two 1 GiB files reach the cap exactly, and one
            // more byte is rejected.
            totalCiphertextBytes = checked(totalCiphertextBytes + file.CiphertextSizeBytes);
            if (totalCiphertextBytes > MaximumArtifactBytes * 2)
                throw new CryptographicException("模型包密文总大小超限。");
            Sha256Hex(file.CiphertextSha256, "ciphertext_sha256");
            Sha256Hex(file.PlaintextSha256, "plaintext_sha256");
            // Nonces are compared as hex so duplicates across files are found; AES-GCM nonces must
            // not repeat under one key.
            var nonce = Base64Exactly(file.NonceBase64, 12, "nonce");
            try { if (!nonces.Add(Convert.ToHexString(nonce))) throw new CryptographicException("模型包 nonce 重复。"); }
            finally { CryptographicOperations.ZeroMemory(nonce); }
            // The tag is only checked for canonical base64 of 16 bytes here.
            CryptographicOperations.ZeroMemory(
                Base64Exactly(file.TagBase64, 16, "tag"));
        }
        if (!roles.Contains("model") || !roles.Contains("class_map"))
            throw new CryptographicException("模型包缺少 model 或 class_map artifact。");
    }

    /// <summary>
    /// Expects files in manifest order and the archive already confirmed to hold them at entry
    /// positions 2 and onward.
    /// </summary>
    private static void VerifyCiphertextDigests(
        string packagePath,
        IReadOnlyList<EncryptedPackageFile> files)
    {
        using var fileStream = new FileStream(
            packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var zip = new ZipArchive(
            fileStream, ZipArchiveMode.Read, false, Encoding.ASCII);
        for (var index = 0; index < files.Count; index++)
        {
            var file = files[index];
            var zipEntry = zip.Entries[index + 2];
            // Declared sizes must equal the manifest size, and entries must have equal compressed
            // and uncompressed lengths.
            if (zipEntry.Length != file.CiphertextSizeBytes ||
                zipEntry.CompressedLength != zipEntry.Length)
                throw new CryptographicException("模型包密文大小或压缩方式无效。");
            using var stream = zipEntry.Open();
            // Hashes the entry's decompressed stream; the manifest digest is lowercase hex,
            // decoded for a fixed-time comparison.
            var actual = SHA256.HashData(stream);
            var expected = Convert.FromHexString(file.CiphertextSha256);
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                    throw new CryptographicException("模型包密文 SHA-256 不匹配。");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(actual);
                CryptographicOperations.ZeroMemory(expected);
            }
        }
    }

    /// <summary>
    /// Zeroes the signature buffer it receives, so callers must not reuse it.
    /// </summary>
    private static void Verify(byte[] publicKey, byte[] manifestBytes, byte[] signature)
    {
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey));
            // The signed message is SignatureDomain followed directly by the manifest bytes, fed
            // in that order.
            signer.BlockUpdate(SignatureDomain, 0, SignatureDomain.Length);
            signer.BlockUpdate(manifestBytes, 0, manifestBytes.Length);
            if (!signer.VerifySignature(signature))
                throw new CryptographicException("模型包发布签名无效。");
        }
        finally { CryptographicOperations.ZeroMemory(signature); }
    }

    /// <summary>
    /// Rejects empty entries and entries whose declared length exceeds max before allocating.
    /// </summary>
    internal static byte[] Bounded(
        ZipArchiveEntry zipEntry, int max, string label)
    {
        if (zipEntry.Length <= 0 || zipEntry.Length > max)
            throw new CryptographicException(label + "大小无效。");
        var data = new byte[checked((int)zipEntry.Length)];
        using var stream = zipEntry.Open();
        stream.ReadExactly(data);
        // After reading the declared length, any extra byte means the stream disagrees with the
        // header, and the entry is rejected.
        if (stream.ReadByte() != -1)
            throw new CryptographicException(label + "长度异常。");
        return data;
    }

    /// <summary>
    /// Decoding and re-encoding must give back the same text, so whitespace or other non-canonical
    /// forms fail even when they decode to the right length.
    /// </summary>
    internal static byte[] Base64Exactly(string value, int expectedLength, string label)
    {
        try
        {
            var decoded = Convert.FromBase64String(value ?? string.Empty);
            // A 12-byte value is 16 characters, a 16-byte value 24 and a 64-byte value 88.
            if (decoded.Length != expectedLength || !string.Equals(
                    Convert.ToBase64String(decoded), value, StringComparison.Ordinal))
            {
                CryptographicOperations.ZeroMemory(decoded);
                throw new CryptographicException($"模型包 {label} 编码或长度无效。");
            }
            return decoded;
        }
        catch (FormatException exception)
        {
            throw new CryptographicException($"模型包 {label} 编码无效。", exception);
        }
    }

    /// <summary>
    /// Returns the value unchanged after checking it: 1 to 128 characters, starting with a letter
    /// or digit, then letters, digits, '.', '_' or '-'.
    /// </summary>
    internal static string Validated(string value, string label)
    {
        if (!IdentifierRegex().IsMatch(value ?? string.Empty))
            throw new CryptographicException($"模型包 {label} 无效。");
        return value;
    }
    private static void Sha256Hex(string value, string label)
    {
        if (!Sha256Regex().IsMatch(value ?? string.Empty))
            throw new CryptographicException($"模型包 {label} 无效。");
    }
    private static void SemanticStrict(string value, string label)
    {
        if (!SemanticVersion.IsValid(value))
            throw new CryptographicException($"模型包 {label} 无效。");
    }
    /// <summary>
    /// Lowercase hex so results match the lowercase form required by the SHA-256 pattern.
    /// </summary>
    private static string Sha256(ReadOnlySpan<byte> data)
    {
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Streams the file rather than loading it, since archives can exceed 2 GiB.
    /// </summary>
    internal static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierRegex();
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._+-]{0,79}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ModelVersionRegex();
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}" +
                    @"(?:\.[0-9]{1,6})?Z$",
        RegexOptions.CultureInvariant)]
    private static partial Regex CreatedAtRegex();
    /// <summary>
    /// Only lowercase hex is accepted, matching the form produced by Sha256 above.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Regex();
}

/// <summary>
/// Immutable decrypted artifacts. Dispose zeroes plaintext and must wrap every use.
/// </summary>
public sealed class DecryptedModelBundle : IDisposable
{
    /// <summary>
    /// Artifact id to plaintext bytes; these arrays are the ones handed out and later zeroed.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> artifacts;
    private bool disposed;

    internal DecryptedModelBundle(IReadOnlyDictionary<string, byte[]> artifacts)
    {
        this.artifacts = artifacts;
    }
    public IReadOnlyCollection<string> ArtifactIds => artifacts.Keys.ToArray();
    /// <summary>
    /// Rejects malformed ids with CryptographicException before lookup and unknown ids with
    /// KeyNotFoundException.
    /// </summary>
    public ReadOnlyMemory<byte> GetArtifact(string artifactId)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        EncryptedModelPackageVerifier.Validated(artifactId, "artifact_id");
        if (!artifacts.TryGetValue(artifactId, out var data))
            throw new KeyNotFoundException("解密 artifact 不存在：" + artifactId);
        // Wraps the stored array without copying, so memory returned earlier reads as zeros after
        // Dispose.
        return data;
    }
    /// <summary>
    /// Repeated calls return early, so disposal zeroes the buffers once.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var data in artifacts.Values)
            CryptographicOperations.ZeroMemory(data);
        GC.SuppressFinalize(this);
    }
}
