/*
 * Receives captured GPU frames and copies each one into a private texture the shader can read. It
 * then draws that texture through a color filter pass into a DirectComposition swap chain attached
 * to a window. The constructor builds the shaders, sampler, constant buffer, swap chain and visual
 * tree, and disposes whatever was created if any step fails. Callers must run CopyFrame before
 * Draw, because Draw does nothing until an input texture exists; after that come TryPresent and,
 * if needed, ReadOutput. Resize rebuilds the back buffer view, and FrameReadyHandle exposes the
 * swap chain's latency object for pacing.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.IO;
using Windows.Graphics.Capture;
using Vortice.Direct3D11;
using Vortice.DXGI;
using BrineVel.Platform.Windows;

namespace BrineVel.Filters.Windows;
/// <summary>保存在内存中的处理后图像快照。</summary>
internal sealed record OutputImage(int Width, int Height, byte[] Bgra);
/// <summary>Applies the color filter path, including sharpening.</summary>
internal sealed class GpuFilterRenderer : IDisposable
{
    private readonly D3D11CaptureDevice _device;
    private readonly ID3D11DeviceContext _context;
    private IDXGISwapChain1? _swapChain;
    /// <summary>
    /// Frame latency waitable handle taken from the swap chain; zero means none is held. Dispose
    /// closes it and resets it to zero.
    /// </summary>
    private nint _frameReady;
    private Vortice.DirectComposition.IDCompositionDevice? _composition;
    private Vortice.DirectComposition.IDCompositionTarget? _compositionTarget;
    private Vortice.DirectComposition.IDCompositionVisual? _visual;
    private ID3D11VertexShader? _vertexShader;
    private ID3D11PixelShader? _pixelShader;
    private ID3D11SamplerState? _sampler;
    private ID3D11Buffer? _constants;
    private ID3D11Texture2D? _input;
    private ID3D11ShaderResourceView? _inputView;
    private ID3D11Texture2D? _backBuffer;
    private ID3D11RenderTargetView? _renderTarget;
    /// <summary>
    /// Size of the cached input texture, used to detect source size changes and to compute the
    /// texel step and letterbox scale.
    /// </summary>
    private int _inputWidth;
    private int _inputHeight;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public GpuFilterRenderer(D3D11CaptureDevice device, nint hwnd, int width, int height)
    {
        _device = device;
        _context = device.D3DDevice.ImmediateContext;
        try
        {
            // The shader source is an embedded resource compiled at runtime, and both entry points
            // come from the same text.
            using var hlslStream = typeof(GpuFilterRenderer).Assembly.GetManifestResourceStream(
                "BrineVel.Filters.Windows.Shaders.ColorFilter.hlsl")
                ?? throw new InvalidOperationException("缺少滤镜处理资源。");
            using var hlslReader = new StreamReader(hlslStream);
            string hlsl = hlslReader.ReadToEnd();
            var vertexShader = ShaderCompiler.Compile(hlsl, "VSMain", "vs_5_0");
            var pixelShader = ShaderCompiler.Compile(hlsl, "PSMain", "ps_5_0");
            _vertexShader = device.D3DDevice.CreateVertexShader(vertexShader, null!);
            _pixelShader = device.D3DDevice.CreatePixelShader(pixelShader, null!);
            _sampler = device.D3DDevice.CreateSamplerState(new SamplerDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                MaxLOD = float.MaxValue,
                MaxAnisotropy = 1
            });
            // 32 bytes holds the eight floats of ShaderSettings, so field order there must match
            // the constant buffer layout in the shader.
            _constants = device.D3DDevice.CreateBuffer(
                32u,
                BindFlags.ConstantBuffer);
            using var adapter = device.DxgiDevice.GetAdapter();
            using var factory = adapter.GetParent<IDXGIFactory2>();
            // Sizes are clamped to at least 1 pixel. Composition swap chains use the flip model,
            // here with two buffers and premultiplied alpha.
            _swapChain = factory.CreateSwapChainForComposition(device.D3DDevice, new SwapChainDescription1
            {
                Width = (uint)Math.Max(1, width),
                Height = (uint)Math.Max(1, height),
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Usage.RenderTargetOutput,
                BufferCount = 2,
                SwapEffect = SwapEffect.FlipSequential,
                AlphaMode = AlphaMode.Premultiplied,
                Flags = SwapChainFlags.FrameLatencyWaitableObject
            });
            using (var swapChain2 = _swapChain.QueryInterface<IDXGISwapChain2>())
            {
                // With a latency of 1, the waitable object signals when one more frame can be
                // queued, which keeps input-to-display delay to a single frame.
                swapChain2.MaximumFrameLatency = 1;
                _frameReady = swapChain2.FrameLatencyWaitableObject;
                if (_frameReady == 0)
                    throw new InvalidOperationException("无法创建低延迟画面同步对象。");
            }
            _composition = Vortice.DirectComposition.DComp.DCompositionCreateDevice<Vortice.DirectComposition.IDCompositionDevice>(device.DxgiDevice);
            _composition.CreateTargetForHwnd(hwnd, true, out _compositionTarget).CheckError();
            _composition.CreateVisual(out _visual).CheckError();
            _visual.SetContent(_swapChain).CheckError();
            _compositionTarget.SetRoot(_visual).CheckError();
            // Visual tree changes only take effect on the window after Commit.
            _composition.Commit().CheckError();
            Width = width;
            Height = height;
            CreateOutput();
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    public void Resize(int width, int height)
    {
        // Zero or negative sizes are clamped to 1, and an unchanged size returns before any buffer
        // is touched.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width == Width && height == Height) return;
        // ResizeBuffers fails while references to the back buffer are outstanding, so the target
        // is unbound and both the view and the texture are released first.
        _context.UnsetRenderTargets();
        _renderTarget?.Dispose();
        _renderTarget = null;
        _backBuffer?.Dispose();
        _backBuffer = null;
        _swapChain!.ResizeBuffers(2, (uint)width, (uint)height, Format.B8G8R8A8_UNorm, SwapChainFlags.FrameLatencyWaitableObject).CheckError();
        Width = width;
        Height = height;
        CreateOutput();
        // Commit lets composition pick up the resized swap chain content.
        _composition!.Commit().CheckError();
    }
    private void CreateOutput()
    {
        // With flip-sequential swap chains under D3D11, buffer index 0 is always the buffer to
        // render into.
        _backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        _renderTarget = _device.D3DDevice.CreateRenderTargetView(_backBuffer);
    }
    public void CopyFrame(ID3D11Texture2D source)
    {
        // The source description is reused to keep its size and format, which CopyResource
        // requires to match. Usage and binding are replaced so the copy can be sampled. The
        // texture is rebuilt only when the width or height changes.
        var desc = source.Description;
        if (_input == null || desc.Width != _inputWidth || desc.Height != _inputHeight)
        {
            // Unbinds the old view from the pixel shader slot before it is released.
            _context.PSSetShaderResource(0, null);
            _inputView?.Dispose();
            _input?.Dispose();
            desc.BindFlags = BindFlags.ShaderResource;
            desc.Usage = ResourceUsage.Default;
            desc.CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.None;
            desc.MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.None;
            _input = _device.D3DDevice.CreateTexture2D(desc);
            _inputView = _device.D3DDevice.CreateShaderResourceView(_input);
            _inputWidth = (int)desc.Width;
            _inputHeight = (int)desc.Height;
        }
        _context.CopyResource(_input, source);
    }
    public void Draw(FilterParameters parameters, bool enabled)
    {
        if (_input == null) return;
        // When disabled, the pass still runs with neutral parameters, so frames keep reaching the
        // window unfiltered.
        var active = enabled ? parameters : FilterParameters.Neutral;
        var constants = new ShaderSettings
        {
            Brightness = (float)active.Brightness,
            Contrast = (float)active.Contrast,
            Saturation = (float)active.Saturation,
            Temperature = (float)active.Temperature,
            Shadows = (float)active.Shadows,
            Sharpness = (float)active.Sharpness,
            TexelX = 1f / _inputWidth,
            TexelY = 1f / _inputHeight
        };
        _context.UpdateSubresource(constants, _constants!);
        _context.OMSetRenderTargets(_renderTarget!);
        // Fits the input inside the output while keeping its aspect ratio. For 1920x1080 into
        // 1000x1000, scale = min(0.521, 0.926) = 0.521, giving 1000x562.5 centred at y offset
        // 218.75.
        double scale = Math.Min(Width / (double)_inputWidth, Height / (double)_inputHeight);
        float drawWidth = (float)(_inputWidth * scale);
        float drawHeight = (float)(_inputHeight * scale);
        // Clears to opaque black only when bars would be visible; the half-pixel tolerance avoids
        // clearing because of rounding.
        if (drawWidth < Width - .5f || drawHeight < Height - .5f)
            _context.ClearRenderTargetView(_renderTarget!, new Vortice.Mathematics.Color4(0, 0, 0, 1));
        _context.RSSetViewport((Width - drawWidth) / 2f, (Height - drawHeight) / 2f, drawWidth, drawHeight);
        _context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vertexShader!);
        _context.PSSetShader(_pixelShader!);
        _context.PSSetConstantBuffer(0, _constants!);
        _context.PSSetSampler(0, _sampler!);
        _context.PSSetShaderResource(0, _inputView);
        // Three vertices with no vertex buffer or input layout bound, so the vertex shader must
        // derive positions from the vertex index.
        _context.Draw(3, 0);
        // Unbinds the input and the target so a later CopyFrame or Resize does not hit resources
        // still bound to the pipeline.
        _context.PSSetShaderResource(0, null);
        _context.UnsetRenderTargets();
    }


    /// <summary>
    /// Callers wait on this handle before drawing the next frame.
    /// </summary>
    internal nint FrameReadyHandle => _frameReady;
    public bool TryPresent()
    {
        // DoNotWait makes Present return WasStillDrawing instead of blocking; false tells the
        // caller to retry later.
        var result = _swapChain!.Present(0, PresentFlags.DoNotWait);
        if (result == Vortice.DXGI.ResultCode.WasStillDrawing)
            return false;
        result.CheckError();
        return true;
    }

    public OutputImage ReadOutput()
    {
        // Copies the back buffer into a CPU-readable staging texture of the same size and format,
        // capturing whatever was last drawn there.
        var desc = _backBuffer!.Description;
        desc.Usage = ResourceUsage.Staging;
        desc.BindFlags = BindFlags.None;
        desc.CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read;
        desc.MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.None;
        using var staging = _device.D3DDevice.CreateTexture2D(desc);
        _context.CopyResource(staging, _backBuffer);
        var mapped = _context.Map(staging, 0, MapMode.Read);
        try
        {
            // Rows are copied one at a time because RowPitch may exceed Width*4; for example, a
            // 1000-pixel row is 4000 bytes but may be padded. Checked arithmetic throws on sizes
            // that overflow.
            int row = Width * 4;
            var bytes = new byte[checked(row * Height)];
            for (int y = 0; y < Height; y++)
                Marshal.Copy(mapped.DataPointer + checked(y * (int)mapped.RowPitch), bytes, y * row, row);
            return new OutputImage(Width, Height, bytes);
        }
        finally { _context.Unmap(staging, 0); }
    }
    public void Dispose()
    {
        // ClearState unbinds every pipeline resource and Flush submits pending work before the
        // objects are released.
        _context.ClearState();
        _context.Flush();
        _inputView?.Dispose();
        _input?.Dispose();
        _renderTarget?.Dispose();
        _backBuffer?.Dispose();
        _constants?.Dispose();
        _sampler?.Dispose();
        _pixelShader?.Dispose();
        _vertexShader?.Dispose();
        _visual?.Dispose();
        _compositionTarget?.Dispose();
        _composition?.Dispose();
        _swapChain?.Dispose();
        if (_frameReady is not 0)
        {
            CloseHandle(_frameReady);
            _frameReady = 0;
        }
        _context.Dispose();
    }
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
    /// <summary>
    /// Eight 4-byte floats, 32 bytes in total, matching the size of _constants.
    /// </summary>
    private struct ShaderSettings { public float Brightness, Contrast, Saturation, Temperature, Shadows, Sharpness, TexelX, TexelY; }
}
