/*
 * Asks Windows once per process for permission to capture without the yellow capture border,
 * calling a WinRT activation factory through raw vtable slots, and caches that request as a shared
 * task. TryConfigure then turns the border off on a capture session, but only after that task has
 * completed with an Allowed status. Callers must await RequestAccessAsync before configuring
 * sessions; otherwise configuration silently does nothing. Interop failures are traced and become
 * false or a no-op instead of propagating.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;
using WinRT;

namespace BrineVel.Platform.Windows;

/// <summary>
/// Windows 11 WGC controls use WinRT, but its 64-bit ABI is stdcall and can be
/// called directly. This keeps the Win32 GPU capture path as the sole owner of
/// D3D11 resources while reusing Microsoft's capability services.
/// </summary>
internal static class WgcBorderlessCapture
{
    private const string AccessRuntimeClass = "Windows.Graphics.Capture.GraphicsCaptureAccess";
    private static readonly Guid AccessStaticsIid = new("743ed370-06ec-5040-a58a-901f0f757095");
    private static readonly Guid Session3Iid = new("f2cdd966-22ae-5ea1-9596-3a289344c3be");
    private static readonly object AccessSync = new();
    /// <summary>
    /// Only assigned through ??= under AccessSync and never cleared, so the first outcome,
    /// including false, holds for the process lifetime.
    /// </summary>
    private static Task<bool>? _accessRequest;

    internal static bool SupportsBorderless(int build) => build >= 20348;

    public static async Task RequestAccessAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!SupportsBorderless(Environment.OSVersion.Version.Build))
        {
            return;
        }

        Task<bool> request;
        lock (AccessSync)
        {
            // The lock makes concurrent first callers share one RequestAccessCoreAsync task rather
            // than each starting a request.
            request = _accessRequest ??= RequestAccessCoreAsync();
        }

        // WaitAsync cancels only this caller's wait; the shared request keeps running and can
        // still satisfy later TryConfigure calls.
        await request.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public static void TryConfigure(GraphicsCaptureSession session)
    {
        // Read without the lock, so a request still pending or one that returned false leaves the
        // session untouched.
        if (!SupportsBorderless(Environment.OSVersion.Version.Build) ||
            Volatile.Read(ref _accessRequest) is not { IsCompletedSuccessfully: true, Result: true })
        {
            return;
        }

        IntPtr session3 = nint.Zero;
        try
        {
            var priorObject = ((IWinRTObject)session).NativeObject;
            // A successful QueryInterface adds a reference to session3, which the finally block
            // releases.
            var queryHr = Marshal.QueryInterface(priorObject.ThisPtr, in Session3Iid, out session3);
            if (queryHr < 0 || session3 == nint.Zero)
            {
                return;
            }

            const int BorderRequiredSlot = 7;
            // The slot is scaled by pointer size, so slot 7 on a 64-bit process reads the vtable
            // entry at byte offset 56.
            var setBorderRequired = GetMethod<SetBorderRequired>(session3, BorderRequiredSlot);
            var hr = setBorderRequired(session3, required: 0);
            if (hr < 0)
            {
                System.Diagnostics.Trace.TraceInformation($"WGC border preference unavailable: 0x{hr:X8}.");
            }
        }
        catch (Exception ex) when (ex is COMException or NotSupportedException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceInformation($"WGC border preference unavailable: 0x{ex.HResult:X8}.");
        }
        finally
        {
            if (session3 != nint.Zero)
            {
                Marshal.Release(session3);
            }
        }
    }

    private static async Task<bool> RequestAccessCoreAsync()
    {
        IntPtr operationPointer = nint.Zero;
        try
        {
            // The using keeps the factory alive across the await below and disposes it once the
            // operation finishes.
            using var factory = ActivationFactory.Get(
                AccessRuntimeClass,
                AccessStaticsIid);

            const int RequestAccessSlot = 6;
            const int BorderlessAccessKind = 0;
            var requestAccess = GetMethod<RequestBorderlessAccess>(factory.ThisPtr, RequestAccessSlot);
            // A failing HRESULT becomes an exception that the catch below turns into false.
            Marshal.ThrowExceptionForHR(requestAccess(factory.ThisPtr, BorderlessAccessKind, out operationPointer));
            if (operationPointer == nint.Zero)
            {
                return false;
            }

            var operation = MarshalInspectable<global::Windows.Foundation.IAsyncOperation<AppCapabilityAccessStatus>>
                .FromAbi(operationPointer);
            try
            {
                var status = await operation.AsTask().ConfigureAwait(false);
                // Any status other than Allowed counts as denied.
                return status == AppCapabilityAccessStatus.Allowed;
            }
            finally
            {
                operation.Close();
            }
        }
        catch (Exception ex) when (ex is COMException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceInformation($"WGC borderless access unavailable: 0x{ex.HResult:X8}.");
            return false;
        }
        finally
        {
            // The raw out pointer is released here even after FromAbi has wrapped it, and also on
            // every failure path.
            if (operationPointer != nint.Zero)
            {
                Marshal.Release(operationPointer);
            }
        }
    }

    /// <summary>
    /// Reads the object's first pointer as its vtable, then the function pointer at slot times
    /// IntPtr.Size, and wraps it in a stdcall delegate.
    /// </summary>
    private static T GetMethod<T>(nint instance, int slot) where T : Delegate
    {
        var vtable = Marshal.ReadIntPtr(instance);
        var method = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(method);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int RequestBorderlessAccess(nint instance, int accessKind, out nint operation);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetBorderRequired(nint instance, byte required);
}
