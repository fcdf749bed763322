/*
 * Provides an offline economy source that replays one fixed catalog and one history batch from
 * local JSON files, plus helpers that sort economy items into display groups and icon kinds. A
 * startup argument, a compile-time switch and a runtime profile check decide through Resolve
 * whether the replay is built at all. The constructor checks a small manifest against the expected
 * file names, sizes and hashes. Each later catalog or history read reopens its file and verifies
 * its size and SHA-256 again before parsing.
 */
using System.IO;
using BrineVel.Economy;
using BrineVel.Platform.Windows;
using BrineVel.Recognition;

namespace BrineVel.App;

/// <summary>
/// Record equality compares Path, Bytes and Sha256 by value, which lets the constructor match a
/// whole manifest entry against the expected values in one comparison.
/// </summary>
internal sealed record HistoryReplayFile(string Path, int Bytes, string Sha256);
internal sealed record HistoryReplayManifest(int SchemaVersion, string Mode, HistoryReplayFile Catalog,
    HistoryReplayFile History);

internal sealed class EconomyHistoryReplay : IEconomySource
{
    internal const string StartupArgument = "--economy-history-replay";
    internal const int CatalogBytes = 313663;
    internal const int HistoryBytes = 506713;
    internal const string CatalogSha256 =
        "1454a0e41064f053d029efe418e371299c2ddf4bd202007f03857661b71140cb";
    internal const string HistorySha256 =
        "591bd1f756d8cb26ec272feb5b4622b5b342a5a65f6edbf52432971da09aadd8";
    /// <summary>
    /// ResolveForStartup passes this as compiledCandidate, so while it is false, any use of the
    /// startup argument throws instead of returning a replay.
    /// </summary>
    internal static bool BuildEnabled => false;
    public EconomySourceMode Mode => EconomySourceMode.OfflineHistoryReplay;
    internal string ManifestPath { get; }
    internal string CatalogPath { get; }
    internal string HistoryPath { get; }
    /// <summary>
    /// Reparse checks run on the folder and the manifest before anything is read. Because the
    /// manifest must name exactly catalog.json and history.json, CatalogPath and HistoryPath always
    /// sit in the manifest's own folder.
    /// </summary>
    internal EconomyHistoryReplay(string manifestPath)
    {
        ManifestPath = Path.GetFullPath(manifestPath);
        string? directory = Path.GetDirectoryName(ManifestPath);
        RejectReparse(directory!); RejectReparse(ManifestPath);
        FileInfo metadata = new(ManifestPath);
        if (metadata.Length is <= 0 or > 4096) throw new InvalidDataException("history_replay_manifest_size");
        byte[] manifestBytes = File.ReadAllBytes(ManifestPath);
        if (manifestBytes.Length is <= 0 or > 4096) throw new InvalidDataException("history_replay_manifest_size");
        HistoryReplayManifest manifest = EconomyJson.Read<HistoryReplayManifest>(manifestBytes);
        // Any difference in schema, mode, file name, size or hash rejects the manifest with one
        // shared error.
        if (manifest.SchemaVersion != 1 || manifest.Mode != "offline-history-replay" ||
            manifest.Catalog != new HistoryReplayFile("catalog.json", CatalogBytes, CatalogSha256) ||
            manifest.History != new HistoryReplayFile("history.json", HistoryBytes, HistorySha256))
            throw new InvalidDataException("history_replay_manifest_not_approved");
        CatalogPath = Path.Combine(directory!, manifest.Catalog.Path); HistoryPath = Path.Combine(directory!, manifest.History.Path);
    }
    internal static EconomyHistoryReplay? ResolveForStartup(string[] arguments, ClientRuntimeProfile profile) =>
        Resolve(arguments, AppContext.BaseDirectory, profile, BuildEnabled);
    internal static EconomyHistoryReplay? Resolve(string[] arguments, string appDirectory, ClientRuntimeProfile profile, bool compiledCandidate)
    {
        // Zero occurrences means normal startup and returns null. Two or more occurrences fall
        // into the rejection below.
        int requested = arguments.Count(static a => a == StartupArgument);
        if (requested == 0) return null;
        // The trailing separator makes StartsWith accept only paths inside this folder, not a
        // sibling such as "observability-candidate-state2".
        string candidateRoot = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrineVel", "observability-candidate-state")) + Path.DirectorySeparatorChar;
        if (!compiledCandidate || requested != 1 || profile.IsTestProfile ||
            profile.AccountServiceOrigin != BrineVel.Auth.ProductAccountApi.ProductionOrigin ||
            !Path.GetFullPath(profile.LocalRoot).StartsWith(
                candidateRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("history_replay_requires_isolated_candidate_build");
        // The manifest is looked for in a history-test folder next to the application directory,
        // one level up from it.
        return new EconomyHistoryReplay(Path.Combine(appDirectory, "..", "history-test", "manifest.json"));
    }
    /// <summary>
    /// The record is written to a fixed file name in localRoot, so a second call replaces the first
    /// record. It repeats the paths and expected sizes and hashes that were checked.
    /// </summary>
    internal void RecordSelection(string localRoot)
    {
        Directory.CreateDirectory(localRoot);
        byte[] record = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            kind = "offline-history-replay", manifest = ManifestPath,
            catalog = new { path = CatalogPath, bytes = CatalogBytes, sha256 = CatalogSha256 },
            history = new { path = HistoryPath, bytes = HistoryBytes, sha256 = HistorySha256 },
            credentials = "unchanged-real-account-session-required",
            remote = false, writesRealAccount = false
        });
        File.WriteAllBytes(Path.Combine(localRoot, "history-replay-source.json"), record);
    }
    public async Task<EconomyCatalog> CatalogAsync(string account, CancellationToken cancellation)
    {
        // The account must be non-blank even though the replay reads the same file whatever its
        // value.
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        return EconomyJson.Read<EconomyCatalog>(
            await ReadVerified(CatalogPath, CatalogBytes, CatalogSha256, cancellation).ConfigureAwait(false));
    }
    public async Task<HistoricalBatch?> HistoryAsync(string account, string? batchId, CancellationToken cancellation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        // Only a null batchId is accepted, because the history file holds the single replayed
        // batch.
        if (batchId is not null) throw new NotSupportedException("history_replay_has_one_selected_batch");
        return EconomyJson.Read<HistoricalBatch>(
            await ReadVerified(HistoryPath, HistoryBytes, HistorySha256, cancellation).ConfigureAwait(false));
    }
    /// <summary>
    /// This method is not async, so the exception is thrown directly at the call rather than
    /// returned in a faulted task.
    /// </summary>
    public Task<LoadoutSnapshot?> LoadoutsAsync(string account, int lv, CancellationToken cancellation) =>
        throw new NotSupportedException("history_replay_does_not_provide_v4");
    private static void RejectReparse(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("history_replay_reparse_rejected");
    }
    private static async Task<byte[]> ReadVerified(string path, int expectedBytes, string expectedHash, CancellationToken cancellation)
    {
        RejectReparse(path);
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 8192, options: FileOptions.Asynchronous);
        // The length is compared before the buffer is allocated, so the allocation is always
        // exactly expectedBytes.
        if (stream.Length != expectedBytes) throw new InvalidDataException("history_replay_bytes_mismatch");
        byte[] bytes = new byte[expectedBytes];
        await stream.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false);
        // Reading one extra byte catches a file that grew after the Length check. Trailing data
        // and a hash mismatch both report the sha256 mismatch error.
        byte[] trailing = new byte[1];
        if (await stream.ReadAsync(trailing, cancellation).ConfigureAwait(false) != 0 ||
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() != expectedHash)
            throw new InvalidDataException("history_replay_sha256_mismatch");
        // A cancellation that arrives after the last read still throws instead of handing back the
        // bytes.
        cancellation.ThrowIfCancellationRequested();
        return bytes;
    }
}

internal static class EconomyItemPresentation
{
    /// <summary>
    /// Group returns only the last five entries or null, never the first one.
    /// </summary>
    internal static readonly string[] Groups = ["全部", "材料", "子弹", "装备", "医疗", "钥匙"];

    /// <summary>
    /// When the default item definition catalog resolves the item's Id to a stable id, that
    /// definition's category replaces the item's own.
    /// </summary>
    internal static string Category(EconomyItem item) =>
        ItemDefinitionCatalog.Default.TryGetStableId(item.Id, out ItemDefinition? definition)
            ? definition.Category : item.Category;

    /// <summary>
    /// The checks run in order and the first match wins. An item whose Unit is "发" lands in 子弹 even
    /// if its category names equipment. A 消耗品 named "普罗透斯干扰器" goes to 装备, and any other 消耗品 without
    /// "维修" in its name goes to 医疗. Unlisted categories return null.
    /// </summary>
    internal static string? Group(EconomyItem item)
    {
        string category = Category(item);
        if (item.Unit == "发" || category is "ammo" or "子弹" or "复合弓箭矢") return "子弹";
        if (category is "钥匙" or "key") return "钥匙";
        if (category is "医疗" or "medical") return "医疗";
        if (category == "消耗品")
            return item.Name.Contains("维修", StringComparison.Ordinal) ||
                item.Name is "普罗透斯干扰器" or "特殊装备补给" ? "装备" : "医疗";
        if (category is "收集品" or "material" or "材料" or "货币") return "材料";
        if (category is "acc" or "gun" or "前握把" or "后握把" or "冲锋枪" or "轻机枪" or "霰弹枪"
            or "protect" or "equipment" or "装备" or "武器" or "配件" or "防具" or "瞄具" or
            "头盔" or "护甲" or "背包" or "胸挂" or "弹匣" or "护木" or "枪口" or "枪托" or
            "枪管" or "手枪" or "步枪" or "功能性配件" or "突击步枪" or "狙击步枪" or
            "特殊武器" or "精确射手步枪") return "装备";
        return null;
    }

    internal static string IconKind(EconomyItem item)
    {
        string category = Category(item), name = item.Name;
        if (Group(item) == "子弹") return "crosshair";
        if (Group(item) == "钥匙") return "key";
        // Within medical items, needle or injection words are tested first, so a name containing
        // both "针" and "片" becomes syringe.
        if (Group(item) == "医疗")
            return name.Contains("针") || name.Contains("注射") || name.Contains("强化") || name.Contains("激活")
                ? "syringe" : name.Contains("片") || name.Contains("抗生素") ? "pill" : "medical";
        if (category == "头盔") return "helmet";
        if (category == "背包") return "backpack";
        if (category == "胸挂") return "vest";
        if (category is "护甲" or "protect" or "防具") return "shield";
        if (category == "瞄具") return "scope";
        if (category is "枪管" or "枪口") return "barrel";
        if (category is "枪托" or "弹匣" or "护木" or "前握把" or "后握把" or "acc" or "功能性配件")
            return "gear";
        if (Group(item) == "装备") return category.Contains("枪") || category == "gun" ? "rifle" : "gear";
        // Only items that are not in the ammo, key, medical or equipment groups reach these name
        // keyword checks. Items with no match end as package.
        if (name.Contains("电池") || name.Contains("燃料")) return "battery";
        if (name.Contains("电路") || name.Contains("主板") || name.Contains("CPU") ||
            name.Contains("芯片") || name.Contains("电子")) return "chip";
        if (name.Contains("溶剂") || name.Contains("试剂") || name.Contains("化学") || name.Contains("液")) return "flask";
        if (name.Contains("文件") || name.Contains("计划") || name.Contains("资料") || name.Contains("档案")) return "document";
        if (name.Contains("金条") || name.Contains("珠宝") || name.Contains("钻石") || name.Contains("挂饰")) return "gem";
        return "package";
    }
}
