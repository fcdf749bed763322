/*
 * Returns a per-installation ID stored as 32 hex digits (Guid "N" format) in installation.id under
 * the account root, creating it on first use. A new ID is written to a side file and moved into
 * place without overwriting. When two callers race, the loser returns the winner's ID. An existing
 * file that does not parse throws instead of being regenerated.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>Per-installation identity; a random ID, never derived from hardware.</summary>
public sealed class InstallationIdentity
{
    private readonly string _path;

    public InstallationIdentity(string accountRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountRoot);
        _path = Path.Combine(Path.GetFullPath(accountRoot), "installation.id");
    }
    public string GetOrCreate()
    {
        if (File.Exists(_path))
        {
            var existing = File.ReadAllText(_path).Trim();
            if (Guid.TryParseExact(existing, "N", out _)) return existing;
            throw new CryptographicException("本机 installation ID 已损坏。");
        }
        // Create the installation-identity directory if it does not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var guid = Guid.NewGuid();
        var id = guid.ToString("N");
        var temp = _path + ".new";
        File.WriteAllText(temp, id);
        try
        {
            // With overwrite false, the move throws IOException if another caller already created
            // the file.
            File.Move(temp, _path, overwrite: false);
            return id;
        }
        catch (IOException) when (File.Exists(_path))
        {
            File.Delete(temp);
            var existing = File.ReadAllText(_path).Trim();
            if (!Guid.TryParseExact(existing, "N", out _)) throw new CryptographicException("本机 installation ID 已损坏。");
            return existing;
        }
    }
}
