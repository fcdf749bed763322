/*
 * Caches one signed license capsule per package as JSON, encrypted with Windows DPAPI for the
 * current user plus fixed entropy, in a file under a root directory. Save writes the ciphertext to
 * a side file and then moves it over the target. Load decrypts it, checks the JSON for duplicate
 * properties and deserializes it; on a decrypt, read or parse failure it deletes the file and
 * returns null. Every path comes from FilePath, which allows only letters, digits, '-', '.' and
 * '_' in the package identifier.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BrineVel.Auth;

/// <summary>User-scope DPAPI license cache.</summary>
public sealed class DpapiLicenseStore
{
    private static readonly byte[] Entropy = "BrineVel.ModelLicense.v1"u8.ToArray();
    private readonly string root;

    public DpapiLicenseStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The root is resolved once here, so a relative root cannot later resolve against a
        // different working directory.
        this.root = Path.GetFullPath(root);
    }

    public void Save(string packageId, SignedLicenseCapsule capsule)
    {
        var path = FilePath(packageId);
        Directory.CreateDirectory(root);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(capsule, StrictJson.SerializerOptions);
        try
        {
            var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            var temporary = path + ".new";
            File.WriteAllBytes(temporary, encrypted);
            // A failure before this move leaves the previous cache file in place.
            File.Move(temporary, path, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public SignedLicenseCapsule? Load(string packageId)
    {
        var path = FilePath(packageId);
        if (!File.Exists(path)) return null;
        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                // The duplicate check runs on the raw decrypted bytes before the serializer sees
                // them.
                StrictJson.ValidateNoDuplicateProperties(decrypted);
                return JsonSerializer.Deserialize<SignedLicenseCapsule>(decrypted, StrictJson.SerializerOptions);
            }
            finally { CryptographicOperations.ZeroMemory(decrypted); }
        }
        // A cache failure is security state, not authoritative. Delete and fail closed.
        catch (Exception exception) when (exception is CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        { File.Delete(path); return null; }
    }

    public void Clear(string packageId)
    {
        var path = FilePath(packageId);
        if (File.Exists(path)) File.Delete(path);
        // This also removes a side file left behind by an interrupted Save.
        if (File.Exists(path + ".new")) File.Delete(path + ".new");
    }

    public void ClearAll()
    {
        if (!Directory.Exists(root)) return;
        // Only top-level cache and side files are deleted, and any other files under the root are
        // left alone.
        foreach (var path in Directory.EnumerateFiles(root, "*.dpapi", SearchOption.TopDirectoryOnly)) File.Delete(path);
        foreach (var path in Directory.EnumerateFiles(root, "*.new", SearchOption.TopDirectoryOnly)) File.Delete(path);
    }

    private string FilePath(string packageId)
    {
        // For example, "pkg.v2" maps to root/pkg.v2.dpapi, while "../x" is rejected because '/' is
        // not allowed.
        if (string.IsNullOrWhiteSpace(packageId) || packageId.Any(static c => !char.IsLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            throw new ArgumentException("模型包标识无效。", nameof(packageId));
        return Path.Combine(root, packageId + ".dpapi");
    }
}
