namespace BrineVel.Filters.Windows;

using System.Runtime.InteropServices;

internal static partial class ShaderCompiler
{
    /// <summary>
    /// Copies the bytes of an ID3DBlob: slot 3 is GetBufferPointer and slot 4 GetBufferSize, the
    /// first two after IUnknown. The blob itself is released by the caller.
    /// </summary>
    private static byte[] ReadBlob(nint blob)
    {
        var vtable = Marshal.ReadIntPtr(blob);
        var pointer = Marshal.GetDelegateForFunctionPointer<GetBufferPointer>(Marshal.ReadIntPtr(vtable, 3 * IntPtr.Size))(blob);
        var size = Marshal.GetDelegateForFunctionPointer<GetBufferSize>(Marshal.ReadIntPtr(vtable, 4 * IntPtr.Size))(blob);
        var bytes = new byte[checked((int)size)];
        Marshal.Copy(pointer, bytes, 0, bytes.Length);
        return bytes;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetBufferPointer(nint blob);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nuint GetBufferSize(nint blob);
}
