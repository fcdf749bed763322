/*
 * Names the two kinds of work a model does: detection or classification.
 */
namespace BrineVel.Inference.ModelPackages;

public enum ModelTask
{
    Detect = 0,
    Classify = 1
}
