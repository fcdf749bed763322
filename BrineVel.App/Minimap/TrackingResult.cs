/*
 * Immutable result of one tracker run: optional pose, state label and diagnostic metrics.
 */
using OpenCvSharp;
using System.Runtime.CompilerServices;

namespace BrineVel.App.Minimap;

internal sealed record TrackingResult(
    double[]? Pose,
    string State,
    int Inliers = 0,
    double Error = 0,
    double Milliseconds = 0,
    double Correction = 0);
