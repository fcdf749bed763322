/*
 * Maps coordinates inside a captured source rectangle onto a device-independent scene whose origin
 * is zero. TryCreate turns the physical size into DIPs per axis by dividing by the render scale.
 * It then derives each axis scale as DIP size over source size. Invalid or unprovable inputs give
 * null rather than an assumed 96 DPI.
 */
namespace BrineVel.Core;

/// <summary>
/// 物理捕获像素到 WPF DIP 的独立 X/Y 缩放证明。
/// </summary>
public readonly record struct OverlayRenderScale(double X, double Y)
{
    /// <summary>
    /// Zero, negative, NaN and infinite factors all make the scale invalid.
    /// </summary>
    public bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && X > 0 && Y > 0;
}

/// <summary>
/// 以显式非负 DIP 场景为原点的坐标映射：把 source rectangle 内的坐标线性映射到场景。
/// </summary>
public readonly record struct OverlayCoordinateTransform(
    double SourceLeft,
    double SourceTop,
    double ScaleX,
    double ScaleY,
    double WidthDip,
    double HeightDip)
{
    /// <summary>
    /// There is no clamping: a source x left of SourceLeft maps to a negative scene x.
    /// </summary>
    public double MapX(double sourceX) => (sourceX - SourceLeft) * ScaleX;
    public double MapY(double sourceY) => (sourceY - SourceTop) * ScaleY;

    /// <summary>物理像素无法证明同比 DIP 尺寸时返回 null，而不是用像素值猜测 96 DPI。</summary>
    public static OverlayCoordinateTransform? TryCreate(
        double sourceLeft,
        double sourceTop,
        double sourceWidth,
        double sourceHeight,
        double physicalWidth,
        double physicalHeight,
        OverlayRenderScale renderingScale)
    {
        if (!double.IsFinite(sourceLeft) || !double.IsFinite(sourceTop) ||
            !double.IsFinite(sourceWidth) || !double.IsFinite(sourceHeight) ||
            !double.IsFinite(physicalWidth) || !double.IsFinite(physicalHeight) ||
            sourceWidth <= 0 || sourceHeight <= 0 ||
            physicalWidth <= 0 || physicalHeight <= 0 ||
            !renderingScale.IsValid)
        {
            return null;
        }

        // Example: 1920 physical pixels at X scale 1.5 give 1280 DIP. With a 1920-pixel source,
        // scaleX is about 0.667, so SourceLeft + 960 maps to 640.
        var widthDip = physicalWidth / renderingScale.X;
        var heightDip = physicalHeight / renderingScale.Y;
        var scaleX = widthDip / sourceWidth;
        var scaleY = heightDip / sourceHeight;
        // This second check catches divisions that overflow to infinity or underflow to zero, even
        // though each input was finite and positive.
        if (!double.IsFinite(widthDip) || !double.IsFinite(heightDip) ||
            !double.IsFinite(scaleX) || !double.IsFinite(scaleY) ||
            widthDip <= 0 || heightDip <= 0 || scaleX <= 0 || scaleY <= 0)
        {
            return null;
        }

        return new OverlayCoordinateTransform(
            sourceLeft, sourceTop, scaleX, scaleY, widthDip, heightDip);
    }
}
