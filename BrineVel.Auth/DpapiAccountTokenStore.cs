using System.Security.Cryptography;
using System.Text.Json;

namespace BrineVel.Auth;

/// <summary>User-scope DPAPI store for the signed-in account's tokens.</summary>
public sealed class DpapiAccountTokenStore : IAccountTokenStore
{
    private static readonly byte[] Entropy = "BrineVel.ProductAccount.Tokens.v1"u8.ToArray();
    private readonly string _path;

    public DpapiAccountTokenStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        _path = Path.Combine(Path.GetFullPath(rootPath), "account-tokens.dpapi");
    }

    public AccountTokens? Load()
    {
        if (!File.Exists(_path)) return null;
        byte[]? clear = null;
        try
        {
            clear = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            StrictJson.ValidateNoDuplicateProperties(clear);
            return JsonSerializer.Deserialize<AccountTokens>(clear, StrictJson.SerializerOptions);
        }
        // An unreadable or foreign file is dropped; the user signs in again.
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException or JsonException)
        {
            Clear();
            return null;
        }
        finally
        {
            if (clear is not null) CryptographicOperations.ZeroMemory(clear);
        }
    }

    public void Save(AccountTokens tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var clear = JsonSerializer.SerializeToUtf8Bytes(tokens, StrictJson.SerializerOptions);
        try
        {
            var temp = _path + ".new";
            File.WriteAllBytes(temp, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
            File.Move(temp, _path, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
        if (File.Exists(_path + ".new")) File.Delete(_path + ".new");
    }
}
