using BrineVel.App.Minimap;
using BrineVel.Core;
using BrineVel.Inference.Pipeline;

namespace BrineVel.App;

/// <summary>
/// One classified capture frame. The map capture adds the minimap anchor and floor hint to the
/// detector's result; EnteredAt is when the current page was first seen.
/// </summary>
internal sealed record GamePageObservation(GamePage Page, DateTimeOffset At, FrameId FrameId, InventoryPageHeaderMatch? Inventory = null)
{
    internal bool MapAnchorMatched { get; init; }
    internal MinimapHudAnchor MinimapAnchor { get; init; }
    internal MapFloorHint? FloorHint { get; init; }
    internal DateTimeOffset FloorHintAt { get; init; }
    internal DateTimeOffset EnteredAt { get; init; } = At;
}
