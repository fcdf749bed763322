/*
 * Builds an immutable, validated snapshot of the labels matched in one frame. The constructor
 * copies the labels and model versions into immutable collections, then rejects the whole frame if
 * any label breaks a rule. The rules cover name, source, bounds inside the viewport, confidence,
 * stack count and physical item id uniqueness. The safe-box summary, harvest header and geometry
 * revision can only be set in an object initializer. Empty goes through the same constructor, so
 * its target and viewport are checked too.
 */
using System.Collections.Immutable;

namespace BrineVel.Core;

/// <summary>
/// 一次匹配生成的界面状态快照。
/// </summary>
public sealed class LabelFrame
{
    public LabelFrame(
        FrameId frameId,
        DateTimeOffset timestamp,
        TargetId targetId,
        Viewport viewport,
        IEnumerable<Label> labels,
        IReadOnlyDictionary<string, string> modelVersions)
    {
        // A whitespace-only target id is rejected as well as an empty one.
        if (string.IsNullOrWhiteSpace(targetId.Value))
        {
            throw new ArgumentException("目标标识不能为空。", nameof(targetId));
        }

        // The viewport is validated before labels are checked against its edges.
        viewport.EnsureValid();
        FrameId = frameId;
        Timestamp = timestamp;
        TargetId = targetId;
        Viewport = viewport;
        // A null sequence becomes empty. Copying it once lets the checks below and the Labels
        // property see the same items.
        Labels = (labels ?? Enumerable.Empty<Label>()).ToImmutableArray();
        // Keys are compared ordinally, so "Ver" and "ver" are distinct keys.
        ModelVersions = (modelVersions ?? new Dictionary<string, string>()).ToImmutableDictionary(
            StringComparer.Ordinal);

        foreach (var label in Labels)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(label.Name);
            ArgumentException.ThrowIfNullOrWhiteSpace(label.Source);
            label.Bounds.EnsureValid();
            // NaN fails the finiteness test. Both 0 and 1 are accepted.
            if (!double.IsFinite(label.Confidence) || label.Confidence is < 0 or > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(labels), "标签置信度必须位于 [0, 1]。 ");
            }

            // Containment is inclusive, so a label whose right edge equals the viewport's right
            // edge is accepted.
            if (label.Bounds.Left < viewport.Left || label.Bounds.Top < viewport.Top ||
                label.Bounds.Right > viewport.Right || label.Bounds.Bottom > viewport.Bottom)
            {
                throw new ArgumentOutOfRangeException(nameof(labels), "标签坐标必须完全位于视口内。");
            }

            // A null physical item id is allowed, but an empty or whitespace one is not.
            if (label.PhysicalItemId is not null)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(label.PhysicalItemId);
            }
            // The accepted range here is 1 to 999, wider than the 1 to 60 that ammunition group
            // pricing uses.
            if (label.StackQuantity is { } displayedStackCount &&
                displayedStackCount is <= 0 or > 999)
            {
                throw new ArgumentOutOfRangeException(nameof(labels), "堆叠数量必须位于 [1, 999]。");
            }
            label.TitleAnchor?.EnsureValid();
        }

        // Grouping is ordinal, so ids differing only in case count as different items.
        var duplicatedPhysicalItemId = Labels
            .Where(label => label.PhysicalItemId is not null)
            .GroupBy(label => label.PhysicalItemId!, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicatedPhysicalItemId is not null)
        {
            throw new ArgumentException(
                "同一 LabelFrame 内每个 physical_item_id 最多只能生成一个标签。",
                nameof(labels));
        }
    }

    public FrameId FrameId { get; }
    public DateTimeOffset Timestamp { get; }
    public TargetId TargetId { get; }
    public Viewport Viewport { get; }

    /// <summary>
    /// 捕获尺寸/主视口实例身份的单调修订号。
    /// </summary>
    public long CaptureGeometryRevision { get; init; }
    public SafeBoxSummary? SafeBoxSummary { get; init; }

    /// <summary>收获面板页头锚框。</summary>
    public LabelBounds? HarvestHeader { get; init; }
    public ImmutableArray<Label> Labels { get; }
    public ImmutableDictionary<string, string> ModelVersions { get; }

    public static LabelFrame Empty(
        FrameId frameId,
        DateTimeOffset timestamp,
        TargetId targetId,
        Viewport viewport) =>
        new(frameId, timestamp, targetId, viewport, Array.Empty<Label>(),
            ImmutableDictionary<string, string>.Empty);
}
