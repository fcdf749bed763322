/*
 * Provides virtual helpers that a subclass can override: one durably writes a revocation marker
 * file, the other deletes a file.
 */
using System.IO;

namespace BrineVel.App;

internal class EconomyCacheFileSystem
{
    public virtual void WriteRevocationMarker(string path)
    {
        using var output = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.Read);
        output.Write("revoked"u8);
        output.Flush(flushToDisk: true);
    }

    public virtual void DeleteFile(string path) => File.Delete(path);
}
