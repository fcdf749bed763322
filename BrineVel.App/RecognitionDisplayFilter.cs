/*
 * Decides which recognition labels to show for a scope of three categories (attachments,
 * medicines, materials) and removes the rest from a label frame. Includes looks up each label's
 * item definition and picks the matching scope flag, and Apply runs it over a frame's labels while
 * copying every other frame field.
 */
using System.Windows;
using BrineVel.Core;

namespace BrineVel.App;

internal sealed record RecognitionDisplayScope(bool Materials = true, bool Medicines = true, bool Attachments = true)
{
    /// <summary>
    /// Record equality compares the three flags, so any scope with all of them true equals All.
    /// </summary>
    public static RecognitionDisplayScope All { get; } = new();

    public bool Materials { get; init; } = Materials;
    public bool Medicines { get; init; } = Medicines;
    public bool Attachments { get; init; } = Attachments;
}

internal static class RecognitionDisplayFilter
{
    internal static bool Includes(Label label, RecognitionDisplayScope scope)
    {
        var catalog = BrineVel.Recognition.ItemDefinitionCatalog.Default;
        BrineVel.Recognition.ItemDefinition? definition = null;
        // A stable id that the catalog does not know falls through to the lookup by classifier
        // name.
        if (label.StableItemId is { } stableItemId && catalog.TryGetStableId(stableItemId, out var byStableId))
        {
            definition = byStableId;
        }
        else if (catalog.TryGetClassifierName(label.Name, out var byClassifierName))
        {
            definition = byClassifierName;
        }

        if (definition?.Kind == BrineVel.Recognition.ItemKind.Attachment)
        {
            return scope.Attachments;
        }

        if (definition is not null && BrineVel.Recognition.ItemDefinitionClassification.IsMedicine(definition))
        {
            return scope.Medicines;
        }

        // Labels with no definition in either lookup count as materials.
        return scope.Materials;
    }

    internal static LabelFrame Apply(LabelFrame frame, RecognitionDisplayScope scope)
    {
        // Skipping the copy here returns the caller's own frame instance unchanged.
        if (scope == RecognitionDisplayScope.All || frame.Labels.IsEmpty)
        {
            return frame;
        }

        return new LabelFrame(
            frame.FrameId,
            frame.Timestamp,
            frame.TargetId,
            frame.Viewport,
            frame.Labels.Where(label => Includes(label, scope)),
            frame.ModelVersions)
        {
            CaptureGeometryRevision = frame.CaptureGeometryRevision,
            HarvestHeader = frame.HarvestHeader,
            SafeBoxSummary = frame.SafeBoxSummary
        };
    }
}
