/*
 * Value types for recognition: an axis-aligned rectangle with edge, area, validity, containment
 * and overlap helpers, plus records that tie candidate proposals and rejections to regions and
 * surfaces by string id.
 */
using System;

namespace BrineVel.Recognition;

public readonly record struct ItemBounds(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
    public double Area => Width * Height;
    public bool IsValid => double.IsFinite(Left) && double.IsFinite(Top)
        && double.IsFinite(Width) && double.IsFinite(Height) && Width > 0 && Height > 0;

    public bool Contains(ItemBounds other) =>
        other.Left >= Left && other.Top >= Top && other.Right <= Right && other.Bottom <= Bottom;

    /// <summary>
    /// Overlap area, clamped to zero on each axis: boxes (0,0,10,10) and (5,5,10,10) give 5×5 = 25,
    /// and boxes that only touch give 0.
    /// </summary>
    public double Intersection(ItemBounds other) =>
        Math.Max(0, Math.Min(Right, other.Right) - Math.Max(Left, other.Left)) *
        Math.Max(0, Math.Min(Bottom, other.Bottom) - Math.Max(Top, other.Top));
}

public sealed record InventoryRegion(
    string Id,
    InventoryRegionKind Kind,
    ItemBounds Bounds,
    int Layer = 0);

public sealed record ItemProposal(
    string CandidateId,
    string RegionId,
    string SurfaceId,
    ItemBounds Bounds,
    ItemOccupancy Occupancy,
    double Confidence,
    bool DetectorBacked);

public sealed record OwnershipRejection(string CandidateId, string Reason);
