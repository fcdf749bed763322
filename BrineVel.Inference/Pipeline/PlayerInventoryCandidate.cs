/*
 * Pairs a detection with the evidence of how that candidate was generated.
 */
using BrineVel.Inference.Preprocessing;
using BrineVel.Recognition;
using BrineVel.Inference.Postprocessing;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

internal sealed record PlayerInventoryCandidate(YoloDetection Detection, CandidateGenerationEvidence Generation);
