/*
 * Immutable records that group a scene's accepted inventory candidates, each paired with its
 * region, together with its rejections under one scene id.
 */
using System.Collections.Immutable;
using BrineVel.Recognition;

namespace BrineVel.Inference.Pipeline;

internal sealed record OwnedInventoryItem(
    PlayerInventoryCandidate Candidate,
    InventoryRegion Region);

internal sealed record SceneOwnershipResult(
    string SceneId,
    ImmutableArray<OwnedInventoryItem> Items,
    ImmutableArray<OwnershipRejection> Rejections)
{
    /// <summary>
    /// Starts as an empty array rather than a default one, so reading or enumerating Proposals does
    /// not throw when no initializer sets it.
    /// </summary>
    public ImmutableArray<ItemProposal> Proposals { get; init; } = ImmutableArray<ItemProposal>.Empty;
}
