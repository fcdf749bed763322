/*
 * Holds the outcome of matching against a reference map: point records, a log of attempts per
 * reference, and a mutable result that callers fill in. The result computes two values itself: how
 * many points are inside, and whether an accepted match is full-map evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineVel.App.MapTracking;

internal sealed record Candidate(string Id, string Category, double X, double Y);
internal sealed record MapPoint(string Id, string Category, double X, double Y, bool Inside);
internal sealed record MatchAttempt(string Reference, int Edge, int Matches, int Inliers, string Reason, string[] Failed);

internal sealed class MatchResult
{
    public bool Accepted { get; set; }
    /// <summary>
    /// Starts as "not_matched" with Accepted false, so an unfilled result reads as rejected.
    /// </summary>
    public string Reason { get; set; } = "not_matched";
    public string Reference { get; set; } = "";
    public int Edge { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Features { get; set; }
    public int Matches { get; set; }
    public int FitCount { get; set; }
    public int HeldOut { get; set; }
    public int Inliers { get; set; }
    /// <summary>
    /// Recounted by scanning Points on each read.
    /// </summary>
    public int InsideCount => Points.Count(p => p.Inside);
    public double InlierRatio { get; set; }
    public double ScreenMedian { get; set; }
    public double ScreenP80 { get; set; }
    public double ReferenceMedian { get; set; }
    public double ReferenceConsistency { get; set; }
    public double Coverage { get; set; }
    public double MapCoverage { get; set; }
    public double VisibleMapArea { get; set; }
    public double SpanX { get; set; }
    public double SpanY { get; set; }
    public double Milliseconds { get; set; }
    public bool LocalReference { get; set; }
    public double[]? ReferenceToSource { get; set; }
    public Dictionary<string, bool> Gates { get; set; } = new();
    public List<MatchAttempt> Attempts { get; set; } = new();
    public MapPoint[] Points { get; set; } = Array.Empty<MapPoint>();

    /// <summary>
    /// Local references use looser thresholds. For a 1000 by 800 result, local needs VisibleMapArea
    /// of at least 32,000, while non-local needs 160,000.
    /// </summary>
    public bool FullMapEvidence => Accepted && (LocalReference
        ? Coverage > 0.025 && MapCoverage >= 0.25 && SpanX >= 0.14 && SpanY >= 0.16 && VisibleMapArea >= Width * Height * 0.04
        : Coverage > 0.12 && SpanX >= 0.45 && SpanY >= 0.45 && VisibleMapArea >= Width * Height * 0.20);
}
