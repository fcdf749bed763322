/*
 * Holds a single refresh token that still needs revoking, encrypted at rest with Windows DPAPI for
 * the current user. Save writes a versioned JSON record, protects it with a fixed entropy value,
 * and writes it to a temporary file before moving it into place. Load reverses this; an
 * unreadable, undecryptable or malformed file is deleted and treated as absent instead of raising
 * an error. The null store accepts the same calls and keeps nothing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

public sealed class PendingLogout
{
    public PendingLogout(string refreshToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        RefreshToken = refreshToken;
    }

    public string RefreshToken { get; }
    /// <summary>
    /// Keeps the token out of any text produced by string formatting.
    /// </summary>
    public override string ToString() => "PendingLogout { RefreshToken = [REDACTED] }";
}

public sealed class DpapiPendingLogoutStore : IPendingLogoutStore
{
    /// <summary>
    /// Must match between Save and Load; data protected with a different entropy value fails to
    /// unprotect and is then cleared.
    /// </summary>
    private static readonly byte[] Entropy =
        "BrineVel.ProductAccount.PendingLogout.v1"u8.ToArray();
    private readonly string _path;

    public DpapiPendingLogoutStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        _path = Path.Combine(Path.GetFullPath(rootPath), "pending-logout.dpapi");
    }

    public PendingLogout? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }
        byte[]? clear = null;
        try
        {
            clear = ProtectedData.Unprotect(
                File.ReadAllBytes(_path),
                Entropy,
                DataProtectionScope.CurrentUser);
            // Runs on the raw plaintext before deserialization.
            StrictJson.ValidateNoDuplicateProperties(clear);
            var payload = JsonSerializer.Deserialize<PendingLogoutFile>(
                clear,
                StrictJson.SerializerOptions);
            if (payload is null
                || payload.SchemaVersion != 1
                || string.IsNullOrWhiteSpace(payload.RefreshToken))
            {
                throw new InvalidDataException("待撤销账号凭据格式无效。");
            }
            return new PendingLogout(payload.RefreshToken);
        }
        catch (Exception error) when (
            error is CryptographicException
                or IOException
                or UnauthorizedAccessException
                or JsonException
                or InvalidDataException)
        {
            // A bad file is deleted so later loads do not keep failing on it; exception types
            // outside the filter propagate and leave the file in place.
            Clear();
            return null;
        }
        finally
        {
            // The plaintext buffer is zeroed on every path, including after a successful load.
            if (clear is not null)
            {
                CryptographicOperations.ZeroMemory(clear);
            }
        }
    }

    public void Save(PendingLogout pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var clear = JsonSerializer.SerializeToUtf8Bytes(
            new PendingLogoutFile(1, pending.RefreshToken),
            StrictJson.SerializerOptions);
        try
        {
            var data = ProtectedData.Protect(
                clear,
                Entropy,
                DataProtectionScope.CurrentUser);
            // The new content is complete in the temporary file before it replaces the old one, so
            // a failed write leaves the previous file in place.
            var temp = _path + ".new";
            File.WriteAllBytes(temp, data);
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
        // Also removes a leftover temporary file from an interrupted Save.
        var temp = _path + ".new";
        if (File.Exists(temp))
        {
            File.Delete(temp);
        }
    }

    private sealed record PendingLogoutFile(
        [property: JsonPropertyName("schema_version"), JsonRequired]
        int SchemaVersion,
        [property: JsonPropertyName("refresh_token"), JsonRequired]
        string RefreshToken);
}

internal sealed class NullPendingLogoutStore : IPendingLogoutStore
{
    /// <summary>
    /// Shared instance: Load always returns null, and Save and Clear do nothing.
    /// </summary>
    internal static readonly NullPendingLogoutStore Instance = new();

    public PendingLogout? Load() => null;

    public void Save(PendingLogout pending)
    {
    }

    public void Clear()
    {
    }
}
