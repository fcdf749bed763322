namespace BrineVel.Inference.ModelPackages;

/// <summary>A model package, its manifests or a model run broke the approved contract.</summary>
public sealed class ModelPackageException : Exception
{
    public ModelPackageException(string message)
        : base(message)
    {
    }

    public ModelPackageException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
