using System;

namespace BrineVel.Inference.ModelPackages;

/// <summary>
/// Owns the verified retained byte streams that back one complete production package selection.
/// </summary>
public sealed class WindowsRecognitionRuntimePackage : IDisposable
{
    private bool disposed;

    internal WindowsRecognitionRuntimePackage(
        VerifiedModelPackage package,
        WindowsRecognitionRuntimeBindings bindings)
    {
        // This instance takes ownership of the package and disposes it.
        Package = package;
        Bindings = bindings;
    }

    internal VerifiedModelPackage Package { get; }

    public WindowsRecognitionRuntimeBindings Bindings { get; }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Flag set first, so later calls never dispose the package twice, even if its dispose
        // throws.
        disposed = true;
        Package.Dispose();
        GC.SuppressFinalize(this);
    }
}
