/*
 * Compiles HLSL source text into shader bytecode through the native D3DCompile export. It returns
 * the compiled blob's bytes, or throws with the compiler's error text on failure. Any blobs the
 * call hands back are released before the method returns.
 */
namespace BrineVel.Filters.Windows;

using System.Runtime.InteropServices;
using System.Text;

internal static partial class ShaderCompiler
{
    public static byte[] Compile(string source, string entryPoint, string profile)
    {
        var input = Encoding.UTF8.GetBytes(source);
        nint code = 0;
        nint errors = 0;
        try
        {
            // No macro defines and no include handler are passed (both 0). The fixed source name
            // only labels the code for the compiler.
            var result =
                D3DCompile(
                    input,
                    (nuint)input.Length,
                    "ColorFilter.hlsl",
                    0,
                    0,
                    entryPoint,
                    profile,
                    1 << 15,
                    0,
                    out code,
                    out errors);
            // A negative HRESULT means failure. The error blob may be absent, so the message falls
            // back to empty, and trailing NUL characters are trimmed from its text.
            if (result < 0)
            {
                var message =
                    errors == 0
                        ? string.Empty
                        : Encoding.UTF8.GetString(ReadBlob(errors)).TrimEnd('\0');
                throw new InvalidOperationException(
                    "滤镜着色器无法初始化：" + message,
                    Marshal.GetExceptionForHR(result));
            }

            // The bytes are read out here, before the finally block releases the code blob.
            return ReadBlob(code);
        }
        finally
        {
            // This runs on success and failure alike. A zero handle means no blob was produced, so
            // there is nothing to release.
            if (errors != 0)
            {
                Marshal.Release(errors);
            }

            if (code != 0)
            {
                Marshal.Release(code);
            }
        }
    }

    [DllImport("d3dcompiler_47.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int D3DCompile(
        byte[] source,
        nuint length,
        [MarshalAs(UnmanagedType.LPStr)] string sourceName,
        nint defines,
        nint include,
        [MarshalAs(UnmanagedType.LPStr)] string entry,
        [MarshalAs(UnmanagedType.LPStr)] string target,
        uint flags1,
        uint flags2,
        out nint code,
        out nint errors);
}
