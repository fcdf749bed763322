/*
 * Holds an orientation label, its confidence score, and whether the image counts as rotated 180
 * degrees.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrineVel.Inference.Ocr;

public sealed record OcrOrientationResult(string Label, float Confidence, bool Rotated180);
