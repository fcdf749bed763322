namespace BrineVel.Inference.Ocr;

/// <summary>One BGRA8 image (a frame, a text line or a title crop) handed between OCR stages.</summary>
public sealed record OcrImageBuffer(byte[] Bgra, int Width, int Height, int Stride);

/// <summary>A detected text box as four corners, clockwise from top-left, in frame pixels.</summary>
public sealed record OcrQuadrilateral(IReadOnlyList<(float X, float Y)> Points);
