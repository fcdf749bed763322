/*
 * Selects where inference runs: on the CPU or through DirectML.
 */
using BrineVel.Inference.ModelPackages;

namespace BrineVel.Inference.Runtime;

public enum InferenceProvider
{
    Cpu = 0,
    DirectML = 1
}
