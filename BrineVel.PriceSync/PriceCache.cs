/*
 * Keeps a chain of price packages as JSON under a root directory and re-verifies every package
 * whenever the chain is loaded or committed. Load tries active.json first and then previous.json,
 * and returns the first file that reads and validates. Commit validates the bundle, writes it into
 * a fresh incoming directory, reads it back and validates it again, then swaps it into
 * active.json. The sync service holds the lock from Acquire around both calls.
 */
using System.Text.Json;

namespace BrineVel.PriceSync;
public sealed record CachedPackage(byte[] Response, byte[] Gzip, bool Delta, bool Authenticated = false);
public sealed record CacheBundle(CachedPackage[] Packages);
public sealed record LoadedCache(CacheBundle Bundle, Snapshot Snapshot, bool RecoveredPrevious);

public sealed class PriceCache {
    private PackageVerifier _verifier;
    public const int MaxCacheBytes = 64 * 1024 * 1024;
    public const int MaxChain = 32;
    public PriceCache(string root, PackageVerifier verifier) { _verifier = verifier; Root = Path.GetFullPath(root); }
    public string Root { get; }
    public Action? BeforeCommit { get; set; }
    /// <summary>
    /// The lock is the open handle with FileShare.None. Another open of sync.lock fails with
    /// IOException until this handle is disposed.
    /// </summary>
    public IDisposable Acquire() { Directory.CreateDirectory(Root); return new FileStream(Path.Combine(Root, "sync.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    public LoadedCache? Load(DateTimeOffset now) {
        foreach (var name in new[] { "active.json", "previous.json" }) {
            // A listed exception skips to the next file. RecoveredPrevious is true only when
            // previous.json supplied the result, and null means neither file validated.
            try { using var file = File.OpenRead(Path.Combine(Root, name)); var bundle = PriceJson.Read<CacheBundle>(PackageVerifier.ReadBounded(file, MaxCacheBytes)); return new LoadedCache(bundle, Validate(bundle, now), name == "previous.json"); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or PriceSyncException or JsonException or FormatException or ArgumentException) { }
        }
        return null;
    }
    public Snapshot Validate(CacheBundle bundle, DateTimeOffset now) {
        // A chain must hold between 1 and MaxChain (32) packages.
        PackageVerifier.Require(bundle?.Packages is { Length: > 0 } && bundle.Packages.Length <= MaxChain, "cache_chain");
        // Packages are folded in order, and each one is verified against the snapshot built from
        // those before it, starting from null. Revisions 5, 6, 8 pass. Revisions 5, 5 fail with
        // revision_rollback.
        return bundle.Packages.Aggregate<CachedPackage, Snapshot?>(null, (current, entry) => {
            PackageVerifier.Require(entry is not null, "cache_entry_null");
            var delivery = _verifier.VerifyManifest(entry.Response, now);
            PackageVerifier.Require(current is null || delivery.Manifest.Revision > current.Manifest.Revision, "revision_rollback");
            // The stored Authenticated flag overrides IsAuthenticated on each rebuilt snapshot.
            return _verifier.VerifyPackage(delivery, entry.Response, entry.Gzip, entry.Delta, current, now) with { IsAuthenticated = entry.Authenticated };
        })!;
    }
    public Snapshot Commit(CacheBundle bundle, DateTimeOffset now, bool recoveredPrevious) {
        var snapshot = Validate(bundle, now);
        var data = PriceJson.Write(bundle); PackageVerifier.Require(data.Length <= MaxCacheBytes, "cache_too_large");
        var incoming = Path.Combine(Root, ".incoming-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(incoming);
        var temp = Path.Combine(incoming, "active.json");
        try {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(data); output.Flush(true); }
            // The bytes on disk are read back and validated before they can replace active.json.
            using (var verify = File.OpenRead(temp)) Validate(PriceJson.Read<CacheBundle>(PackageVerifier.ReadBounded(verify, MaxCacheBytes)), now);
            // This test hook runs after every check and before the swap.
            BeforeCommit?.Invoke();
            var active = Path.Combine(Root, "active.json");
            // When the loaded data came from previous.json, no backup is taken, so that file is
            // left unchanged. Otherwise the old active.json becomes previous.json.
            if (File.Exists(active)) File.Replace(temp, active, recoveredPrevious ? null : Path.Combine(Root, "previous.json"));
            else File.Move(temp, active);
            return snapshot;
        } finally { if (Directory.Exists(incoming)) Directory.Delete(incoming, true); }
    }
}
