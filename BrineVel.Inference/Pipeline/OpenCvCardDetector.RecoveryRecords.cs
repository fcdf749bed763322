/*
 * Adds two private immutable records to the detector: one holds recovery counts and an exhausted
 * flag, the other a grid line.
 */
using BrineVel.Inference.Postprocessing;
using OpenCvSharp;
using System.Collections.Immutable;

namespace BrineVel.Inference.Pipeline;

public sealed partial class OpenCvCardDetector : IItemDetector, IDisposable
{
    /// <summary>
    /// Record equality compares all four fields by value.
    /// </summary>
    private sealed record CompactRecoveryWork(
        int Pairs,
        int Examined,
        int Added,
        bool Exhausted);

    private sealed record GridLine(int Axis, int From, int To, double Strength);
}
