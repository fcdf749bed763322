using BrineVel.Core;
using BrineVel.Inference.Pipeline;
using BrineVel.Inference.Postprocessing;

namespace BrineVel.Tests.InferencePipeline;

/// <summary>Synthetic BGRA frames: flat backgrounds with bordered, textured item cards.</summary>
internal static class PipelineImages
{
    public static byte[] Blank(int width, int height, byte gray)
    {
        var pixels = new byte[width * height * 4];
        Fill(pixels, width, 0, 0, width, height, gray);
        return pixels;
    }

    public static void Fill(byte[] pixels, int width, int left, int top, int right, int bottom, byte gray)
    {
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
            {
                var offset = (y * width + x) * 4;
                pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = gray;
                pixels[offset + 3] = 255;
            }
    }

    /// <summary>
    /// Draws a card: a light 2 px border around a dark interior with three grey text-like strokes.
    /// </summary>
    public static void Card(byte[] pixels, int width, int left, int top, int size)
    {
        Fill(pixels, width, left, top, left + size, top + size, 150);
        Fill(pixels, width, left + 2, top + 2, left + size - 2, top + size - 2, 40);
        foreach (var (row, length) in new[] { (0.3, 0.5), (0.5, 0.35), (0.7, 0.45) })
        {
            int y = top + (int)(size * row), x = left + size / 4;
            Fill(pixels, width, x, y, x + (int)(size * length), y + 3, 90);
        }
    }

    /// <summary>Cards of the given size in a grid starting at (left, top), pitch apart.</summary>
    public static List<DetectionBounds> Grid(byte[] pixels, int width, int left, int top, int columns, int rows, int size, int pitch)
    {
        var bounds = new List<DetectionBounds>();
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                int x = left + column * pitch, y = top + row * pitch;
                Card(pixels, width, x, y, size);
                bounds.Add(new DetectionBounds(x, y, x + size, y + size));
            }
        return bounds;
    }

    /// <summary>Pastes the page title rendered from the embedded header templates at (left, top).</summary>
    public static void Title(byte[] pixels, int width, string title, int left, int top)
    {
        var template = InventoryPageHeaderTemplates.All.Single(item => item.Title == title);
        using var gray = template.Render();
        gray.GetArray(out byte[] values);
        for (var y = 0; y < template.Height; y++)
            for (var x = 0; x < template.Width; x++)
                Fill(pixels, width, left + x, top + y, left + x + 1, top + y + 1, values[y * template.Width + x]);
    }

    public static CapturedFrame Frame(byte[] pixels, int width, int height, string target = "game") =>
        new(FrameId.New(), DateTimeOffset.UnixEpoch, new TargetId(target), width, height, width * 4, CapturePixelFormat.Bgra8,
            pixels, new WindowRect(0, 0, width, height), 96, "monitor-1");

    /// <summary>
    /// A player-inventory frame: a 420 x 300 backpack section at (left, top) inside the player panel
    /// holding 3 x 2 adjacent cards, with the detections a UI detector reports for it.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height, List<YoloDetection> Detections) Inventory(
        int width = 640, int height = 400, byte background = 30, int left = 100, int top = 60)
    {
        var pixels = Blank(width, height, background);
        Fill(pixels, width, left, top, left + 420, top + 300, 50);
        var cards = Grid(pixels, width, left + 50, top + 80, 3, 2, 64, 64);
        var detections = new List<YoloDetection>
        {
            new(0, "player_panel", 0.9f, new DetectionBounds(left - 20, top - 20, left + 440, top + 320)),
            new(1, "backpack_section", 0.9f, new DetectionBounds(left, top, left + 420, top + 300)),
        };
        detections.AddRange(cards.Select(bounds => new YoloDetection(2, "item_box", 0.8f, bounds)));
        return (pixels, width, height, detections);
    }
}

/// <summary>The boxes the UI detector reports for the page the test draws.</summary>
internal sealed class FixedDetector(IReadOnlyList<YoloDetection> detections) : IItemDetector
{
    public IReadOnlyList<YoloDetection> Detect(ReadOnlyMemory<byte> bgra, int width, int height, int stride) => detections;
    public void Dispose() { }
}
