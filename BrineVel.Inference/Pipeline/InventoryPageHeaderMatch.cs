using BrineVel.Core;
using BrineVel.Inference.Postprocessing;

namespace BrineVel.Inference.Pipeline;

/// <summary>页面标题扫描的命中结果。</summary>
public sealed record InventoryPageHeaderMatch(
    string Title, DetectionBounds Bounds, double Score
);
