/*
 * Unlock first checks that the license names the same package and artifact set, re-hashes the ZIP,
 * and unwraps the data key. It then decrypts each manifest file through DecryptFile. DecryptFile
 * checks the ciphertext size and hash, decrypts with AES-GCM using the AAD from BuildAad, and
 * checks the plaintext hash. Keys, hashes and buffers are zeroed in finally blocks. On any
 * failure, plaintexts already produced are wiped, so the caller gets either a complete bundle or
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrineVel.Auth;

/// <summary>
/// Decrypts a verified Package v1 into a plaintext model bundle.
/// AAD = the verifier's prefix followed by the ASCII fields joined with NUL, with no trailing separator.
/// </summary>
public sealed class ModelUnlockService
{
    public DecryptedModelBundle Unlock(VerifiedEncryptedPackage package, VerifiedLicenseCapsule license, DeviceKeyService deviceKey)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(deviceKey);
        // Both lists are sorted and compared as sequences, so order does not matter but duplicates
        // do: {a,a,b} does not match {a,b}.
        if (!string.Equals(package.Manifest.PackageId, license.Payload.PackageId, StringComparison.Ordinal)
            || !package.ArtifactIds.Order(StringComparer.Ordinal).SequenceEqual(license.Payload.ArtifactIds.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new CryptographicException("模型许可与 Package v1 不匹配。");
        // Re-hash the package file before decrypting so a replacement after verification is caught.
        var zipSha = EncryptedModelPackageVerifier.Sha256(package.PackagePath);
        if (!string.Equals(zipSha, package.PackageSha256, StringComparison.Ordinal))
            throw new CryptographicException("Package v1 ZIP 在验证后发生变化。");

        // The unwrapped key is zeroed in the finally block whether decryption succeeds or fails.
        byte[] dek = deviceKey.UnwrapDek(license.WrappedDek);
        var models = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            using var fs = new System.IO.FileStream(package.PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read, false, Encoding.ASCII);
            foreach (var f in package.Manifest.Files)
            {
                var e = zip.GetEntry(f.CiphertextPath) ?? throw new CryptographicException("Package v1 密文条目缺失。");
                // The declared size is capped at int.MaxValue so the checked cast cannot overflow.
                // DecryptFile then rejects any read whose length differs from the declared size.
                var ct = EncryptedModelPackageVerifier.Bounded(e, checked((int)Math.Min(f.CiphertextSizeBytes, 2147483647L)), "模型密文");
                // Add throws on a repeated ArtifactId, which sends control to the catch that wipes
                // the entries already added.
                models.Add(f.ArtifactId, DecryptFile(package.Manifest, f, ct, dek));
            }
            return new DecryptedModelBundle(new System.Collections.ObjectModel.ReadOnlyDictionary<string, byte[]>(models));
        }
        catch
        {
            foreach (var v in models.Values) CryptographicOperations.ZeroMemory(v);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dek);
        }
    }

    internal static byte[] DecryptFile(EncryptedPackageManifest m, EncryptedPackageFile f, byte[] ct, byte[] dek)
    {
        // The plaintext is decrypted into one array, so its declared size must fit in an int.
        if (ct.Length != f.CiphertextSizeBytes || f.PlaintextSizeBytes > 2147483647L)
            throw new CryptographicException("Package v1 密文或明文大小无效。");
        var cts = SHA256.HashData(ct);
        var ctd = Convert.FromHexString(f.CiphertextSha256);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(cts, ctd))
                throw new CryptographicException("Package v1 密文 SHA-256 不匹配。");
        }
        finally { CryptographicOperations.ZeroMemory(cts); CryptographicOperations.ZeroMemory(ctd); }

        // The buffer is allocated from the manifest's declared size, and the result is later
        // checked against the plaintext hash.
        var pt = new byte[checked((int)f.PlaintextSizeBytes)];
        var nonce = EncryptedModelPackageVerifier.Base64Exactly(f.NonceBase64, 12, "nonce");
        var tag = EncryptedModelPackageVerifier.Base64Exactly(f.TagBase64, 16, "tag");
        var aad = BuildAad(m, f);
        try
        {
            // The tag size comes from the decoded tag, which Base64Exactly has fixed at 16
            // bytes.
            using var aes = new AesGcm(dek, tag.Length);
            // Throws AuthenticationTagMismatchException if the ciphertext, tag or AAD was altered.
            // That exception is rewrapped below as a CryptographicException.
            aes.Decrypt(nonce, ct, tag, pt, aad);
            var ps = SHA256.HashData(pt);
            var pd = Convert.FromHexString(f.PlaintextSha256);
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(ps, pd))
                    throw new CryptographicException("Package v1 明文 SHA-256 不匹配。");
            }
            finally { CryptographicOperations.ZeroMemory(ps); CryptographicOperations.ZeroMemory(pd); }
            return pt;
        }
        catch (AuthenticationTagMismatchException ex)
        {
            CryptographicOperations.ZeroMemory(pt);
            throw new CryptographicException("Package v1 AES-GCM tag 或 AAD 验证失败。", ex);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(pt);
            throw;
        }
        finally
        {
            // This also wipes the caller's ct array, so the caller cannot reuse the ciphertext
            // after the call.
            CryptographicOperations.ZeroMemory(ct);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(aad);
        }
    }

    internal static byte[] BuildAad(EncryptedPackageManifest m, EncryptedPackageFile f)
    {
        var lines = new[]
        {
            m.SchemaVersion.ToString(CultureInfo.InvariantCulture), m.Encryption.AadVersion.ToString(CultureInfo.InvariantCulture),
            m.PackageId, m.PackageVersion, m.ModelVersion, m.Encryption.Algorithm, m.Encryption.DekKeyId, f.ArtifactId,
            f.Role, f.CiphertextPath, f.PlaintextSizeBytes.ToString(CultureInfo.InvariantCulture), f.PlaintextSha256
        };
        // NUL is the field separator, so a NUL inside a field would let different field lists
        // produce the same bytes. For example, ["a\0b","c"] and ["a","b\0c"] both join to a\0b\0c.
        if (lines.Any(a => a.Any(ch => ch > 127 || ch == 0))) throw new CryptographicException("Package v1 AAD 字段必须为 ASCII 且不含 NUL。");
        // For instance, the fields start "1", "2", then the package ID, joined as 1\02\0… with no
        // trailing separator.
        var value = Encoding.ASCII.GetBytes(string.Join('\0', lines));
        var prefixLen = EncryptedModelPackageVerifier.ArtifactAadDomain.Length;
        // Layout is the fixed domain prefix immediately followed by the joined fields.
        var o = new byte[prefixLen + value.Length];
        EncryptedModelPackageVerifier.ArtifactAadDomain.CopyTo(o, 0);
        Buffer.BlockCopy(value, 0, o, prefixLen, value.Length);
        CryptographicOperations.ZeroMemory(value);
        return o;
    }
}
