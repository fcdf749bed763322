/*
 * Finds a fixed caption image inside a grayscale strip by normalized cross-correlation template
 * matching. The constructor decodes the embedded template once as grayscale. Detect tries it at
 * three scales and returns the first location scoring at least 0.90, or null. Dispose releases the
 * template.
 */
using System.IO;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

internal sealed class SafeBoxRegionDetector : ISafeBoxRegionDetector
{
    private readonly Mat template;

    public SafeBoxRegionDetector()
    {
        using var source = typeof(SafeBoxRegionDetector).Assembly
            .GetManifestResourceStream("BrineVel.Inference.Assets.SafeBox.Caption.png");
        using var copy = new MemoryStream();
        source!.CopyTo(copy);
        template = Cv2.ImDecode(copy.ToArray(), ImreadModes.Grayscale);
    }

    public Rect? Detect(Mat normalizedCaptionStrip)
    {
        // Scales are tried in this order, so an exact-size hit at 1.0 wins even when a resized
        // template would score higher.
        foreach (var scale in new[] { 1.0, 0.9, 1.1 })
        {
            using var scaled = new Mat();
            Cv2.Resize(template, scaled, default, scale, scale, InterpolationFlags.Linear);
            // MatchTemplate needs an image at least as large as the template, so oversized scales
            // are skipped.
            if (normalizedCaptionStrip.Width < scaled.Width || normalizedCaptionStrip.Height < scaled.Height) continue;
            using var response = new Mat();
            Cv2.MatchTemplate(normalizedCaptionStrip, scaled, response, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(response, out _, out var value, out _, out var point);
            if (value >= .90) return new Rect(point.X, point.Y, scaled.Width, scaled.Height);
        }
        return null;
    }

    public void Dispose() => template.Dispose();
}
