/*
 * Persists one token pair as DPAPI-encrypted JSON in a directory, next to an installation id file.
 * Acquire returns the open lock stream itself, so the lock lasts until the caller disposes it.
 * Load and Save convert through PriceJson and wipe the plaintext buffer whatever the outcome.
 */
using System.Security.Cryptography;
using BrineVel.PriceSync;

namespace BrineVel.App;

// Keeps the account tokens protected with per-user DPAPI and serialises
// access through an exclusive lock file.
internal sealed class DpapiPriceCredentials : ICredentialStore
{
    private readonly string root;

    public DpapiPriceCredentials(string root) => this.root = root;

    private string TokenPath => Path.Combine(root, "credentials.dpapi");

    public IDisposable Acquire()
    {
        Directory.CreateDirectory(root);
        return new FileStream(Path.Combine(root, "account.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public TokenPair? Load()
    {
        if (!File.Exists(TokenPath)) return null;
        using var stream = File.OpenRead(TokenPath);
        var protectedData = PackageVerifier.ReadBounded(stream, 64 * 1024);
        // CurrentUser scope means only the same Windows user account can decrypt the blob. The 64
        // KiB bound is passed to ReadBounded before decryption.
        var plain = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
        try {
            return PriceJson.Read<TokenPair>(plain);
        } finally {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Save(TokenPair tokens)
    {
        Directory.CreateDirectory(root);
        var plain = PriceJson.Write(tokens);
        try {
            var protectedData = ProtectedData.Protect(
                plain, null, DataProtectionScope.CurrentUser);
            // Replace by flush-and-rename. A crash can leave a complete old or
            // new DPAPI blob, never a zero-length/truncated token blob.
            var temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var output = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    output.Write(protectedData);
                    output.Flush(flushToDisk: true);
                }
                File.Move(temporary, TokenPath, overwrite: true);
            } finally {
                // The file is still present only when writing or the move failed; it is removed
                // before the exception propagates.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        } finally {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Clear()
    {
        // Does nothing when no tokens were saved.
        if (File.Exists(TokenPath)) File.Delete(TokenPath);
    }

    public string InstallationId()
    {
        // Created once on first use.
        Directory.CreateDirectory(root);
        var idPath = Path.Combine(root, "installation-id.txt");
        if (!File.Exists(idPath)) {
            using var output = new FileStream(
                idPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var bytes = System.Text.Encoding.UTF8.GetBytes(
                Guid.NewGuid().ToString("N"));
            output.Write(bytes);
            output.Flush(flushToDisk: true);
        }
        var text = File.ReadAllText(idPath);
        // The stored text must parse as a GUID in "N" format (32 hex digits). Otherwise this
        // throws rather than creating a new id.
        if (!Guid.TryParseExact(text, "N", out _))
            throw new PriceSyncException("installation_id_invalid");
        return text;
    }
}
