/*
 * Builds package ZIPs and licence capsules in the layout the verifiers read. Each artifact is
 * AES-256-GCM encrypted under one random 32-byte DEK, with an AAD naming the package and artifact.
 * The manifest JSON records each artifact's hashes, nonce and tag. An Ed25519 signature over the
 * manifest bytes goes in its own entry. Capsules wrap the same DEK with the device RSA key and are
 * signed over canonical JSON of their unsigned form. All key material is random for each instance.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BrineVel.Auth;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace BrineVel.Tests.Auth;

/// <summary>
/// Builds signed, AES-GCM encrypted Package v1 ZIPs and licence capsules with keys made here; the
/// verifiers are handed these keys, nothing shipped is involved.
/// </summary>
internal sealed class PackageTestData
{
    /// <summary>
    /// These ids are written into manifests, signature envelopes and capsules, and they are also
    /// the keys of the public-key dictionaries, so lookup depends on them matching.
    /// </summary>
    public const string PackageKeyId = "pkg-key-1", LicenseKeyId = "lic-key-1";
    public static readonly string[] ArtifactIds = ["art-1", "art-2"];
    public readonly Ed25519PrivateKeyParameters PackageKey = new(new SecureRandom());
    public readonly Ed25519PrivateKeyParameters LicenseKey = new(new SecureRandom());
    /// <summary>
    /// Its public half is hashed for the device binding, and it wraps the DEK with OAEP-SHA256.
    /// </summary>
    public readonly RSA DeviceKey = RSA.Create(3072);
    public readonly byte[] Dek = RandomNumberGenerator.GetBytes(32);
    public readonly Dictionary<string, byte[]> Plaintexts = new()
    {
        ["art-1"] = Encoding.ASCII.GetBytes("onnx-model-bytes-0123456789"),
        ["art-2"] = Encoding.UTF8.GetBytes("""{"0":"显卡","1":"怀表"}"""),
    };

    /// <summary>
    /// A new dictionary on each read maps the key id to the raw Ed25519 public key bytes.
    /// </summary>
    public Dictionary<string, byte[]> PackageKeys => new() { [PackageKeyId] = PackageKey.GeneratePublicKey().GetEncoded() };
    public Dictionary<string, byte[]> LicenseKeys => new() { [LicenseKeyId] = LicenseKey.GeneratePublicKey().GetEncoded() };
    /// <summary>
    /// Device fingerprint: lowercase hex SHA-256 of the DER SubjectPublicKeyInfo, used by both
    /// License and Context.
    /// </summary>
    public string DevicePublicKeySha256 => Hex(SHA256.HashData(DeviceKey.ExportSubjectPublicKeyInfo()));

    /// <summary>tamper: "manifest" edits signed bytes, "ciphertext" flips a stored byte, "manifest_only" leaves one entry.</summary>
    public string WritePackage(string directory, string packageVersion = "1.0.0", string tamper = "none")
    {
        var files = new List<string>();
        var ciphertexts = new List<byte[]>();
        for (var index = 0; index < ArtifactIds.Length; index++)
        {
            var id = ArtifactIds[index];
            // The first artifact is the model and the second is the class map.
            var role = index == 0 ? "model" : "class_map";
            // Gives payload/0001.enc and payload/0002.enc; the entry names written later use the
            // same format.
            var path = $"payload/{index + 1:0000}.enc";
            var plain = Plaintexts[id];
            // A fresh 12-byte nonce for each artifact, matching the manifest's nonce_bytes of 12
            // and tag_bytes of 16.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            // The AAD is a fixed prefix, then NUL-separated fields in a fixed order, including
            // package version, artifact id, role, path, plaintext length and plaintext hash. For
            // art-1 the length field is "27". The decrypting side must rebuild identical bytes.
            var aad = Encoding.ASCII.GetBytes("BrineVel:model-artifact:v1\0" + string.Join('\0',
                "1", "1", "pkg-1", packageVersion, "m1", "AES-256-GCM", "dek-1", id, role, path,
                plain.Length.ToString(CultureInfo.InvariantCulture), Hex(SHA256.HashData(plain))));
            // GCM does not change the length, so the ciphertext is as long as the plaintext and
            // the tag is written separately.
            using (var aes = new AesGcm(Dek, 16)) aes.Encrypt(nonce, plain, cipher, tag, aad);
            // The $$ raw string makes {{ }} the interpolation holes, so single braces stay literal
            // JSON.
            files.Add($$"""{"artifact_id":"{{id}}","role":"{{role}}","ciphertext_path":"{{path}}","ciphertext_size_bytes":{{cipher.Length}},"ciphertext_sha256":"{{Hex(SHA256.HashData(cipher))}}","plaintext_size_bytes":{{plain.Length}},"plaintext_sha256":"{{Hex(SHA256.HashData(plain))}}","nonce_base64":"{{Convert.ToBase64String(nonce)}}","tag_base64":"{{Convert.ToBase64String(tag)}}"}""");
            ciphertexts.Add(cipher);
        }
        var manifest = Encoding.UTF8.GetBytes($$"""{"schema_version":1,"artifact_type":"encrypted_model_package","package_id":"pkg-1","package_version":"{{packageVersion}}","model_version":"m1","created_at":"2025-01-01T00:00:00Z","signing_key_id":"{{PackageKeyId}}","compatibility":{"minimum_client_version":"1.0.0","model_contract_version":"mc1","input_contract_version":"in1","output_contract_version":"out1","class_count":2},"encryption":{"algorithm":"AES-256-GCM","dek_key_id":"dek-1","nonce_bytes":12,"tag_bytes":16,"aad_version":1},"files":[{{string.Join(',', files)}}]}""");
        // Signs the manifest before any tampering, so the "manifest" mode below leaves a signature
        // for the old bytes.
        var signature = TestSigning.Ed25519(PackageKey, EncryptedModelPackageVerifier.SignatureDomain, manifest);
        if (tamper == "manifest") manifest = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest).Replace("\"class_count\":2", "\"class_count\":3"));
        // Flips the low bit of the first byte of art-2's ciphertext after its SHA-256 went into
        // the signed manifest.
        if (tamper == "ciphertext") ciphertexts[1][0] ^= 0x01;

        // The GUID suffix makes every call a new file, even with the same version and tamper mode.
        var zipPath = Path.Combine(directory, $"pkg-{packageVersion}-{tamper}-{Guid.NewGuid():N}.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            Add(zip, EncryptedModelPackageVerifier.ManifestFileName, manifest);
            // Returning inside the using still disposes the archive, leaving a readable ZIP that
            // holds only the manifest.
            if (tamper == "manifest_only") return zipPath;
            Add(zip, EncryptedModelPackageVerifier.SignatureFileName, Encoding.UTF8.GetBytes(
                $$"""{"algorithm":"Ed25519","key_id":"{{PackageKeyId}}","signature_base64":"{{Convert.ToBase64String(signature)}}"}"""));
            for (var index = 0; index < ciphertexts.Count; index++) Add(zip, $"payload/{index + 1:0000}.enc", ciphertexts[index]);
        }
        return zipPath;
    }

    public SignedLicenseCapsule License(DateTimeOffset issuedAt, TimeSpan lifetime, string deviceId = "dev-1", string packageVersion = "1.0.0")
    {
        // Starts with an empty signature. Both early time fields are issuedAt, expiry is issuedAt
        // + lifetime, and the last time field is issuedAt + 30 days.
        var unsigned = new SignedLicenseCapsule(1, "lic-1", AuthData.UserId, deviceId, DevicePublicKeySha256, "pkg-1", packageVersion, "m1",
            ArtifactIds, Convert.ToBase64String(DeviceKey.Encrypt(Dek, RSAEncryptionPadding.OaepSHA256)), "RSA-OAEP-SHA256",
            AuthData.Time(issuedAt), AuthData.Time(issuedAt), AuthData.Time(issuedAt + lifetime), AuthData.Time(issuedAt.AddDays(30)),
            "1.0.0", LicenseKeyId, new LicenseSignatureEnvelope("Ed25519", LicenseKeyId, ""));
        // Signs canonical JSON of the unsigned form under the verifier's domain, so any later
        // with-edit of a signed field invalidates it.
        var signature = TestSigning.Ed25519(LicenseKey, LicenseCapsuleVerifier.Domain, CanonicalJson.Serialize(unsigned.ToUnsigned()));
        return unsigned with { Signature = new LicenseSignatureEnvelope("Ed25519", LicenseKeyId, Convert.ToBase64String(signature)) };
    }

    /// <summary>
    /// Matches License's defaults field by field, so only the arguments a test changes can cause a
    /// refusal.
    /// </summary>
    public LicenseValidationContext Context(DateTimeOffset now, string deviceId = "dev-1") =>
        new(AuthData.UserId, deviceId, DevicePublicKeySha256, "pkg-1", "1.0.0", "m1", ArtifactIds, "1.2.0", now);

    private static void Add(ZipArchive zip, string name, byte[] data)
    {
        // NoCompression stores the bytes as given, so entry sizes equal the sizes in the manifest.
        using var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
        stream.Write(data);
    }

    /// <summary>
    /// Lowercase hex, the same form as the hashes in the manifest and the device fingerprint.
    /// </summary>
    private static string Hex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();
}
