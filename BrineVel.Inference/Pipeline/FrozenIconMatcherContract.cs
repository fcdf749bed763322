/*
 * Scores a captured icon image against a fixed set of 1238 reference icons, whose color, edge and
 * difference-hash descriptors are loaded from NPY files and checked against a JSON index. Load
 * reads and validates the descriptor arrays, and the overload that also takes a runtime manifest
 * gives each icon slot a name, which Match needs. Match asks Rank for the two best slots, and Rank
 * scores every slot through Score, which blends a Pearson color score, a cosine edge score and a
 * hash-agreement score. ScorePair applies the same blend to two stored icons. The file also
 * defines gate timing options with range checks and a gate status record.
 */
using System.Text;
using System.Text.Json;
using BrineVel.Recognition;
namespace BrineVel.Inference.Pipeline;

internal sealed class FrozenIconMatcherContract : IItemIconMatcher
{
    /// <summary>
    /// Each descriptor array stores one row per icon, laid out back to back, so icon id's row
    /// starts at id times the row size.
    /// </summary>
    private const int IconCount = 1238, ColorDescriptorSize = 768, EdgeDescriptorSize = 2304, HashSize = 64;
    private readonly float[] colorDescriptors;
    private readonly float[] edgeDescriptors;
    private readonly byte[] dHashes;
    /// <summary>
    /// Stays null when only the contract is loaded, and Match rejects calls in that state.
    /// </summary>
    private readonly string[]? names;
    private FrozenIconMatcherContract(float[] colors, float[] edges, byte[] hashes, string[]? names = null)
    {
        colorDescriptors = colors;
        edgeDescriptors = edges;
        dHashes = hashes;
        this.names = names;
    }
    public static FrozenIconMatcherContract Load(string contractRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contractRoot);
        var root = Path.GetFullPath(contractRoot);
        using var index = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "icon-index.json")));
        var icons = index.RootElement.GetProperty("icons").EnumerateArray().ToArray();
        // The index must list exactly 1238 entries, and each entry's row and icon_id must both
        // equal its position, so an icon id can be used directly as a row offset.
        if (icons.Length != IconCount || icons.Where((e, i) => e.GetProperty("row").GetInt32() != i || e.GetProperty("icon_id").GetInt32() != i).Any()) throw new InvalidDataException("冻结图标索引必须按 0..1237 连续对齐。");
        var color = Npy.ReadFloat32(Path.Combine(root, "descriptors-color-f32.npy"), IconCount, ColorDescriptorSize);
        var edge = Npy.ReadFloat32(Path.Combine(root, "descriptors-edge-f32.npy"), IconCount, EdgeDescriptorSize);
        var hash = Npy.ReadUInt8(Path.Combine(root, "descriptors-dhash-u8.npy"), IconCount, HashSize);
        // No manifest is bound here, so a matcher built by this overload can Rank and ScorePair
        // but not Match.
        return new(color, edge, hash);
    }

    public static FrozenIconMatcherContract Load(string contractRoot, string runtimeManifestPath)
    {
        var matcher = Load(contractRoot);
        using var document = JsonDocument.Parse(File.ReadAllBytes(runtimeManifestPath));
        var icons = document.RootElement.GetProperty("icons").EnumerateArray().ToArray();
        if (icons.Length != IconCount) throw new InvalidDataException("运行图标清单数量不是 1238。");
        var names = new string?[IconCount];
        foreach (var icon in icons)
        {
            var index = icon.GetProperty("index").GetInt32();
            // The uint cast also turns negative indexes into out-of-range values.
            if ((uint)index >= IconCount || names[index] is not null) throw new InvalidDataException("运行图标索引无效或重复。");
            names[index] = icon.GetProperty("name").GetString() ?? throw new InvalidDataException("运行图标名称为空。");
        }
        if (names.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("运行图标索引不连续。");
        // The descriptor arrays from the contract-only load are passed on rather than read again.
        // With 1238 entries, every index in range and none repeated, all slots are filled, so this
        // check only rejects empty or whitespace-only names.
        return new(matcher.colorDescriptors, matcher.edgeDescriptors, matcher.dHashes, names!);
    }

    public IconRecognitionEvidence Match(BgraImage image, int? rarity = null)
    {
        if (names is null) throw new InvalidOperationException("评分契约未绑定运行图标清单。");
        // Two entries are requested so the runner-up score can be returned beside the best one.
        var ranked = Rank(image, 2);
        return new(names[ranked[0].Id], ranked[0].Score, ranked.Length > 1 ? ranked[1].Score : 0, null);
    }

    internal (int Id, float Score)[] Rank(BgraImage image, int topK = 5)
    {
        // topK must fall in 1..1238.
        if (topK is <= 0 or > IconCount) throw new ArgumentOutOfRangeException(nameof(topK));
        var descriptor = RuntimeIconMatcher.Descriptor(image);
        // Scores are rounded to four decimals before sorting, so near-equal scores tie and the
        // lower id comes first. For example, 0.83751 and 0.83749 both become 0.8375.
        return Enumerable.Range(0, IconCount).Select(id => (id, MathF.Round(Score(id, descriptor).Total, 4, MidpointRounding.ToEven))).OrderByDescending(item => item.Item2).ThenBy(item => item.id).Take(topK).ToArray();
    }

    /// <summary>
    /// The weights 0.48, 0.32 and 0.2 sum to 1, so Total stays in [0, 1]. For example, color 0.9,
    /// edge 0.8 and 16 differing hash bytes give 0.432 + 0.256 + 0.15 = 0.838.
    /// </summary>
    private IconMatcherComponentScore Score(int id, (float[] Color, float[] Edge, byte[] Hash) descriptor)
    {
        var color = colorDescriptors.AsSpan(id * ColorDescriptorSize, ColorDescriptorSize);
        var edge = edgeDescriptors.AsSpan(id * EdgeDescriptorSize, EdgeDescriptorSize);
        var hash = dHashes.AsSpan(id * HashSize, HashSize);
        // A negative correlation is clamped to 0 and counts as no color match.
        var colorScore = Math.Clamp(Pearson(descriptor.Color, color), 0, 1);
        // Maps cosine from [-1, 1] onto [0, 1], so opposite edge vectors score 0 and orthogonal
        // ones score 0.5.
        var edgeScore = Math.Clamp((Cosine(descriptor.Edge, edge) + 1) / 2, 0, 1);
        int distance = 0;
        // Hash distance counts differing bytes, not bits, across the 64 hash bytes.
        for (int index = 0; index < HashSize; index++) if (descriptor.Hash[index] != hash[index]) distance++;
        var hashScore = 1 - (float)distance / 64;
        return new(colorScore, edgeScore, hashScore, .48f * colorScore + .32f * edgeScore + .2f * hashScore);
    }
    /// <summary>
    /// Uses the same formula as Score, and each part is symmetric, so swapping the two ids gives
    /// the same result, and an icon paired with itself scores close to 1.
    /// </summary>
    public IconMatcherComponentScore ScorePair(int leftIconId, int rightIconId)
    {
        if ((uint)leftIconId >= IconCount || (uint)rightIconId >= IconCount) throw new ArgumentOutOfRangeException(nameof(leftIconId));
        var leftColor = colorDescriptors.AsSpan(leftIconId * ColorDescriptorSize, ColorDescriptorSize);
        var rightColor = colorDescriptors.AsSpan(rightIconId * ColorDescriptorSize, ColorDescriptorSize);
        var leftEdge = edgeDescriptors.AsSpan(leftIconId * EdgeDescriptorSize, EdgeDescriptorSize);
        var rightEdge = edgeDescriptors.AsSpan(rightIconId * EdgeDescriptorSize, EdgeDescriptorSize);
        var leftHash = dHashes.AsSpan(leftIconId * HashSize, HashSize);
        var rightHash = dHashes.AsSpan(rightIconId * HashSize, HashSize);
        var colorScore = Math.Clamp(Pearson(leftColor, rightColor), 0, 1);
        var edgeScore = Math.Clamp((Cosine(leftEdge, rightEdge) + 1) / 2, 0, 1);
        int distance = 0;
        for (int index = 0; index < HashSize; index++) if (leftHash[index] != rightHash[index]) distance++;
        var hashScore = 1 - (float)distance / 64;
        return new(colorScore, edgeScore, hashScore, .48f * colorScore + .32f * edgeScore + .2f * hashScore);
    }
    private static float Pearson(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        double leftTotal = 0, rightTotal = 0;
        for (int index = 0; index < left.Length; index++) { leftTotal += left[index]; rightTotal += right[index]; }
        double leftMean = leftTotal / left.Length, rightMean = rightTotal / right.Length;
        double covariance = 0, leftVariance = 0, rightVariance = 0;
        for (int index = 0; index < left.Length; index++)
        {
            double leftValue = left[index] - leftMean, rightValue = right[index] - rightMean;
            covariance += leftValue * rightValue;
            leftVariance += leftValue * leftValue;
            rightVariance += rightValue * rightValue;
        }
        double denominator = Math.Sqrt(leftVariance) * Math.Sqrt(rightVariance);
        // The 1e-6 floor keeps a constant vector from dividing by zero. Its covariance is zero, so
        // the result is 0 rather than NaN.
        return (float)(covariance / Math.Max(denominator, 0.000001));
    }
    private static float Cosine(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        double dot = 0, leftNormSquared = 0, rightNormSquared = 0;
        for (int index = 0; index < left.Length; index++)
        { dot += left[index] * right[index]; leftNormSquared += left[index] * left[index]; rightNormSquared += right[index] * right[index]; }
        double denominator = Math.Sqrt(leftNormSquared) * Math.Sqrt(rightNormSquared);
        // With the same floor, an all-zero vector yields 0 instead of NaN.
        return (float)(dot / Math.Max(denominator, 0.000001));
    }
    private static class Npy
    {
        public static float[] ReadFloat32(string path, int rows, int columns)
        {
            // BinaryReader reads little-endian, which matches the '<f4' dtype that Open requires.
            // A short file makes ReadSingle throw EndOfStreamException.
            using var reader = Open(path, "<f4", rows, columns);
            var values = new float[checked(rows * columns)];
            for (int index = 0; index < values.Length; index++) values[index] = reader.ReadSingle();
            EnsureEnd(reader); return values;
        }
        public static byte[] ReadUInt8(string path, int rows, int columns)
        {
            using var reader = Open(path, "|u1", rows, columns);
            // ReadBytes returns fewer bytes at end of file instead of throwing, hence the explicit
            // length check.
            var values = reader.ReadBytes(checked(rows * columns));
            if (values.Length != rows * columns) throw new EndOfStreamException("NPY 数据被截断。");
            EnsureEnd(reader); return values;
        }
        private static BinaryReader Open(string path, string dtype, int rows, int columns)
        {
            // leaveOpen is false, so disposing the reader also closes the file.
            var reader = new BinaryReader(File.OpenRead(path), Encoding.ASCII, false);
            if (!reader.ReadBytes(6).SequenceEqual([(byte)147, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y'])) throw new InvalidDataException("NPY magic 无效。");
            // The minor version byte is read and ignored.
            byte major = reader.ReadByte(); reader.ReadByte();
            // Version 1 stores the header length as two bytes, and versions 2 and 3 use four
            // bytes.
            uint headerLength = major switch { 1 => reader.ReadUInt16(), 2 or 3 => reader.ReadUInt32(), _ => throw new InvalidDataException("不支持的 NPY 版本。") };
            var header = Encoding.ASCII.GetString(reader.ReadBytes(checked((int)headerLength)));
            // These are plain substring checks, so the header must use exactly this spacing and
            // quoting, and the shape must match rows and columns exactly.
            if (!header.Contains("'descr': '" + dtype + "'", StringComparison.Ordinal) || !header.Contains("'fortran_order': False", StringComparison.Ordinal) || !header.Contains($"'shape': ({rows}, {columns})", StringComparison.Ordinal)) throw new InvalidDataException("NPY dtype、顺序或形状不符合冻结契约。");
            return reader;
        }
        /// <summary>
        /// Bytes left over after the expected rows mean the shape does not match the data, so they
        /// are rejected.
        /// </summary>
        private static void EnsureEnd(BinaryReader reader) { if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("NPY 存在未消费尾部数据。"); }
    }
}
public sealed record InventoryPageGateOptions
{
    public TimeSpan HeaderCheckInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    public int RequiredConsecutiveMatches { get; init; } = 2;
    public TimeSpan HeaderLossGracePeriod { get; init; } = TimeSpan.FromMilliseconds(450);
    public TimeSpan ActiveMinimumFrameInterval { get; init; } = TimeSpan.FromMilliseconds(60);
    public TimeSpan StableMinimumFrameInterval { get; init; } = TimeSpan.FromMilliseconds(150);
    public TimeSpan PendingMinimumFrameInterval { get; init; } = TimeSpan.FromMilliseconds(33);
    public TimeSpan MissingHeaderMinimumFrameInterval { get; init; } = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// The header check interval must be strictly positive and at least one consecutive match is
    /// required. The other intervals may be zero but not negative.
    /// </summary>
    internal void Validate()
    {
        if (HeaderCheckInterval <= TimeSpan.Zero || RequiredConsecutiveMatches < 1 || HeaderLossGracePeriod < TimeSpan.Zero || ActiveMinimumFrameInterval < TimeSpan.Zero || StableMinimumFrameInterval < TimeSpan.Zero || PendingMinimumFrameInterval < TimeSpan.Zero || MissingHeaderMinimumFrameInterval < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(InventoryPageGateOptions));
    }
}
/// <summary>
/// LastException and Failures are not constructor parameters, so they are set with an object
/// initializer or a with expression.
/// </summary>
public sealed record InventoryPageGateStatus(InventoryPageGateState State, string? Title, long Generation, long HeaderChecks, long InnerRuns, string? LastError)
{
    public Exception? LastException { get; init; }
    public long Failures { get; init; }
    /// <summary>
    /// Confirming counts as active, so callers treat the page as open before the required consecutive
    /// matches confirm it.
    /// </summary>
    public bool IsPageActive => State is InventoryPageGateState.Confirming or InventoryPageGateState.Recognizing;
}
