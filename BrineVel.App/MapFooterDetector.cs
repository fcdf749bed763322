/*
 * Looks for a known footer element in the bottom-right strip of a captured screen by grayscale
 * template matching. The constructor cuts a key rectangle and a phrase rectangle out of embedded
 * reference images and stores each pair at 63 scales. Detect crops the search strip and blurs it
 * like the templates, then DetectRegion tries templates in the order that PrepareSearch rebuilds
 * whenever the capture size changes. A key match counts only when the phrase is also found at its
 * fixed offset from the key. The last hit and its position are kept so the next call first checks
 * a small window around it, and a cursor spreads bounded searches over successive calls.
 */
using System.Runtime.InteropServices;
using BrineVel.Core;
using BrineVel.Platform.Windows;
using OpenCvSharp;

namespace BrineVel.App;

/// <summary>
/// Owns every template Mat, and Dispose releases them.
/// </summary>
internal sealed class MapFooterDetector : IDisposable
{
    /// <summary>
    /// Each AddReference call adds 63 entries, and an entry's Family is the position of its call (0
    /// to 8); families 3 to 5 are the action entries.
    /// </summary>
    private readonly List<HintPair> templates = [];

    internal MapFooterDetector()
    {
        AddReference("BrineVel.MapFooter1440Reference.png", new(202, 9, 43, 32), new(23, 12, 84, 25), 1440);
        AddReference("BrineVel.MapFooterReference.png", new(138, 109, 22, 17), new(42, 110, 48, 16), 0);
        AddReference("BrineVel.MapFooterHdReference.png", new(682, 70, 39, 29), new(502, 72, 85, 23), 1440);
        AddReference("BrineVel.MapFooterHdReference.png", new(109, 72, 44, 24), new(73, 74, 24, 24), 1440, action: true);
        AddReference("BrineVel.MapFooterHdReference.png", new(285, 72, 85, 24), new(248, 74, 24, 24), 1440, action: true);
        AddReference("BrineVel.MapFooterHdReference.png", new(502, 72, 85, 24), new(466, 71, 26, 29), 1440, action: true);
        AddReference("BrineVel.MapFooter1080Reference.png", new(509, 15, 31, 24), new(373, 15, 66, 24), 1080);
        AddReference("BrineVel.MapFooterHdReference.png", new(682, 70, 92, 29), new(682, 70, 39, 29), 1440);
        AddReference("BrineVel.PrisonExit.png", new(10, 7, 82, 27), new(10, 7, 36, 27), 1440);

        // index % 63 is the scale rank within a family, so the families' nearest-to-1 scales come
        // first, then the next rank, and so on.
        var ordered = templates
            .Select((hint, index) => new { hint, index })
            .OrderBy(item => item.index % 63)
            .ThenBy(item => item.index / 63)
            .Select(item => item.hint)
            .ToArray();
        templates.Clear();
        templates.AddRange(ordered);
    }

    /// <summary>
    /// Family comes from templates.Count, which works because every earlier call added exactly 63
    /// entries.
    /// </summary>
    private void AddReference(string resource, Rect key, Rect phrase, double referenceHeight = 1440, bool action = false)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!;
        using var buffer = new MemoryStream(); stream.CopyTo(buffer);
        using var reference = Cv2.ImDecode(buffer.ToArray(), ImreadModes.Grayscale);
        // A 43x32 key gives 32 / 8 = 4 pixels trimmed per side, and small keys still lose 2.
        int inset = Math.Max(2, Math.Min(key.Width, key.Height) / 8);
        using var keyCore = new Mat(reference, key); using var phraseCore = new Mat(reference, phrase);
        int family = templates.Count / 63;
        // Scales run from 0.5 to 3.6 in steps of 0.05, nearest to 1 first.
        foreach (double scale in Enumerable.Range(10, 63).Select(i => i * .05).OrderBy(s => Math.Abs(s - 1)))
        {
            var exit = new Mat(); var zoom = new Mat();
            Cv2.Resize(keyCore, exit, new(), scale, scale, InterpolationFlags.Linear);
            Cv2.Resize(phraseCore, zoom, new(), scale, scale, InterpolationFlags.Linear);
            Cv2.GaussianBlur(exit, exit, new(3, 3), .65, borderType: BorderTypes.Reflect101);
            Cv2.GaussianBlur(zoom, zoom, new(3, 3), .65, borderType: BorderTypes.Reflect101);
            // Family 7 gets a second, stronger blur, and Match applies the same sigma-1 blur to
            // the region so both sides are equally soft.
            if (family == 7)
            {
                Cv2.GaussianBlur(exit, exit, new(3, 3), 1, borderType: BorderTypes.Reflect101);
                Cv2.GaussianBlur(zoom, zoom, new(3, 3), 1, borderType: BorderTypes.Reflect101);
            }
            int scaledInset = Math.Max(1, (int)Math.Round(inset * scale));
            // The view is disposed at the end of each iteration, so it is cloned to keep the inset
            // core.
            using var core = new Mat(exit, new Rect(scaledInset, scaledInset, exit.Width - 2 * scaledInset, exit.Height - 2 * scaledInset));
            var exitCore = core.Clone();
            // The mask keeps pixels at least 78% of the phrase's brightest value, widened by
            // dilation, so MatchPhrase compares mostly the bright strokes.
            Cv2.MinMaxLoc(zoom, out _, out double peak);
            var mask = new Mat(); Cv2.Threshold(zoom, mask, peak * .78, 255, ThresholdTypes.Binary);
            using var dilated = Cv2.GetStructuringElement(MorphShapes.Rect, new(3, 3));
            Cv2.Dilate(mask, mask, dilated);
            // Gap and OffsetY place the phrase relative to the key: family 0 at scale 1 gives Gap
            // 202 - 23 = 179 and OffsetY 12 - 9 = 3, so the phrase is expected 179 px left of and
            // 3 px below the key.
            templates.Add(new(exit, exitCore, scaledInset, zoom, mask, (key.X - phrase.X) * scale, (phrase.Y - key.Y) * scale, scale, family, referenceHeight, action));
        }
    }

    /// <summary>
    /// Bounded mode tries at most maximumTemplates templates within a 20 ms budget, and returns
    /// false when the pixel memory is not array-backed.
    /// </summary>
    internal bool Detect(CapturedFrame frame, int maximumTemplates = 8)
    {
        PrepareSearch(new(frame.Width, frame.Height));
        if (!MemoryMarshal.TryGetArray(frame.Pixels, out var segment)) return false;
        // The Mat header points straight at the array, so the array is pinned; the using Mats are
        // disposed at the end of try, before the pin is freed.
        var pin = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
        try
        {
            using var frameMat = Mat.FromPixelData(frame.Height, frame.Width, MatType.CV_8UC4, pin.AddrOfPinnedObject() + segment.Offset, frame.Stride);
            // A 2560x1440 frame gives Rect(1280, 1260, 1280, 180), the right half of the bottom
            // eighth.
            using var region = new Mat(frameMat, SearchRegion(frame.Width, frame.Height));
            using var gray = new Mat(); Cv2.CvtColor(region, gray, ColorConversionCodes.BGRA2GRAY);
            Cv2.GaussianBlur(gray, gray, new(3, 3), .65, borderType: BorderTypes.Reflect101);
            return DetectRegion(gray, maximumTemplates);
        }
        finally
        {
            pin.Free();
        }
    }
    /// <summary>
    /// Takes a grayscale image and searches exhaustively: the action row first, then every
    /// template.
    /// </summary>
    internal bool Detect(Mat gray)
    {
        PrepareSearch(gray.Size());
        using var region = new Mat(gray, SearchRegion(gray.Width, gray.Height));
        using var filtered = new Mat(); Cv2.GaussianBlur(region, filtered, new(3, 3), .65, borderType: BorderTypes.Reflect101);
        return DetectRegion(filtered);
    }
    private void PrepareSearch(Size size)
    {
        // The order is rebuilt only when the size changes, and a rebuild also drops the remembered
        // hit and restarts the cursor.
        if (captureSize == size && searchOrder.Length != 0) return;
        captureSize = size; searchCursor = 0; previous = null;
        // Sorts by log distance from the expected scale, size.Height / ReferenceHeight, or 1 when
        // ReferenceHeight is 0; at 1080 height a 1440-reference template expects 0.75. Ties put
        // family 7, then 8, then the rest by family.
        searchOrder = templates
            .OrderBy(h => Math.Abs(Math.Log(h.Scale / (h.ReferenceHeight > 0 ? size.Height / h.ReferenceHeight : 1))))
            .ThenBy(h => h.Family == 7 ? -2 : h.Family == 8 ? -1 : h.Family)
            .ToArray();
    }
    private static Rect SearchRegion(int width, int height) => new(width / 2, height * 7 / 8, width - width / 2, height - height * 7 / 8);
    private Size captureSize;
    private HintPair? previous;
    private Point previousAt;
    private Size previousSize;
    private HintPair[] searchOrder = [];
    private int searchCursor;

    private bool DetectRegion(Mat region, int maximumTemplates = int.MaxValue)
    {
        var deadline = System.Diagnostics.Stopwatch.StartNew();
        // A new region size makes the remembered position and cursor invalid.
        if (previousSize != region.Size()) { searchCursor = 0; previous = null; previousSize = region.Size(); }
        var candidate = previous;
        if (candidate is not null && previousSize == region.Size())
        {
            // Re-checks the last hit within 8 px horizontally and 6 px vertically of its previous
            // spot before any full search.
            var expected = Clip(new(previousAt.X - 8, previousAt.Y - 6, candidate.Exit.Width + 16, candidate.Exit.Height + 12), region.Size());
            if (Match(region, candidate, expected, out var exactAt)) { previousAt = exactAt; return true; }
        }
        previous = null;
        if (maximumTemplates == int.MaxValue && MatchActionRow(region)) return true;
        for (int n = 0; n < Math.Min(maximumTemplates, templates.Count); n++)
        {
            // Keep the common miss below a per-attempt time budget.
            if (n > 0 && maximumTemplates != int.MaxValue && deadline.ElapsedMilliseconds >= 20) break;
            // With 3, the first three searchOrder entries are tried directly and the cursor is
            // left alone; other bounded values skip those three and go round-robin from the
            // cursor, so successive calls cover the rest.
            bool modalOnly = maximumTemplates == 3;
            if (!modalOnly && maximumTemplates != int.MaxValue && searchCursor < 3) searchCursor = 3;
            var candidateHint = searchOrder[modalOnly ? n : searchCursor];
            // In exhaustive mode the cursor is not forced past 3, so one call visits every entry
            // once, starting where the cursor stood.
            if (!modalOnly) searchCursor = (searchCursor + 1) % templates.Count;
            if (Match(region, candidateHint, new(0, 0, region.Width, region.Height), out var at)) { previous = candidateHint; previousAt = at; previousSize = region.Size(); return true; }
        }
        return maximumTemplates == 3 && MatchActionRow(region);
    }

    private bool MatchActionRow(Mat region)
    {
        // Action keys are tried only near the height-derived scale, and 0.026 is about half the
        // 0.05 step; at 1440 height only scale 1.0 qualifies.
        double expected = captureSize.Height / (double)1440;
        foreach (var cancel in templates.Where(h => h.Family == 4 && Math.Abs(h.Scale - expected) <= .026))
        {
            // Every family has exactly one entry per scale, because all families use the same 63
            // scales.
            var pair = templates.Single(h => h.Family == 5 && h.Scale == cancel.Scale);
            if (MatchAction(region, cancel, new(0, 0, region.Width, region.Height), out var start))
            {
                // The two buttons keep a fixed gap. Search only that
                // neighbourhood instead of scanning the whole row.
                int neighborhood = Math.Max(3, (int)Math.Ceiling(4 * cancel.Scale));
                // 217 is the distance between the two action keys in the reference (502 - 285),
                // scaled; at scale 0.75 the second key is looked for about 163 px to the right,
                // give or take 3 px.
                var host = Clip(new((int)Math.Round(start.X + 217 * cancel.Scale) - neighborhood,
                    start.Y - neighborhood, pair.Exit.Width + neighborhood * 2,
                    pair.Exit.Height + neighborhood * 2), region.Size());
                if (MatchAction(region, pair, host, out _)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same steps as MatchPrepared, but a key needs only 0.78, each template gets up to three
    /// peaks, and the phrase must reach 0.8.
    /// </summary>
    private static bool MatchAction(Mat region, HintPair hint, Rect search, out Point at)
    {
        at = default;
        if (search.Width < hint.Exit.Width || search.Height < hint.Exit.Height) return false;
        using var view = new Mat(region, search); using var score = new Mat();
        foreach (bool core in new[] { false, true })
        {
            // The full template is tried first, then the inset core, whose hits are shifted back
            // by Inset so that at is always the full template's top-left.
            var template = core ? hint.ExitCore : hint.Exit;
            Cv2.MatchTemplate(view, template, score, TemplateMatchModes.CCoeffNormed);
            for (int n = 0; n < 3; n++)
            {
                Cv2.MinMaxLoc(score, out _, out double value, out _, out Point point);
                if (!double.IsFinite(value) || value < .78) break;
                at = new(point.X + search.X - (core ? hint.Inset : 0), point.Y + search.Y - (core ? hint.Inset : 0));
                if (MatchPhrase(region, hint, at, threshold: .8)) return true;
                var clear = Clip(new(point.X - template.Width / 2, point.Y - template.Height / 2, template.Width, template.Height), score.Size());
                // Filling a template-sized area around the rejected peak with -1 lets the next
                // MinMaxLoc find a different peak.
                Cv2.Rectangle(score, clear, new(-1), -1);
            }
        }
        return false;
    }

    /// <summary>
    /// Family 7 templates were blurred twice, so the region gets a matching blur in a copy made on
    /// each call.
    /// </summary>
    private static bool Match(Mat region, HintPair hint, Rect search, out Point at)
    {
        if (hint.Family != 7) return MatchPrepared(region, hint, search, out at);
        using var softened = new Mat();
        Cv2.GaussianBlur(region, softened, new(3, 3), 1, borderType: BorderTypes.Reflect101);
        return MatchPrepared(softened, hint, search, out at);
    }

    private static bool MatchPrepared(Mat region, HintPair hint, Rect search, out Point at)
    {
        at = default;
        if (search.Width < hint.Exit.Width || search.Height < hint.Exit.Height) return false;
        using var view = new Mat(region, search); using var score = new Mat();
        foreach (bool core in new[] { false, true })
        {
            var template = core ? hint.ExitCore : hint.Exit;
            Cv2.MatchTemplate(view, template, score, TemplateMatchModes.CCoeffNormed);
            for (int n = 0; n < (hint.Action ? 3 : 1); n++)
            {
                Cv2.MinMaxLoc(score, out _, out double value, out _, out Point point);
                if (!double.IsFinite(value))
                    break;
                if (value < (hint.Action ? .8 : .84))
                    break;
                at = new(point.X + search.X - (core ? hint.Inset : 0), point.Y + search.Y - (core ? hint.Inset : 0));
                // A key at 0.84 or more needs the phrase at 0.8, and an action key between 0.8 and
                // 0.84 needs the phrase at 0.92, so a 0.82 key with a 0.9 phrase fails.
                if ((value >= .84 && MatchPhrase(region, hint, at)) ||
                    (hint.Action && value >= .8 && MatchPhrase(region, hint, at, .92)))
                    return true;
                var clear = Clip(new(point.X - template.Width / 2, point.Y - template.Height / 2, template.Width, template.Height), score.Size());
                Cv2.Rectangle(score, clear, new(-1), -1);
            }
        }
        return false;
    }

    private static bool MatchPhrase(Mat region, HintPair hint, Point at, double threshold = .8)
    {
        int x = (int)Math.Round(at.X - hint.Gap), y = (int)Math.Round(at.Y + hint.OffsetY);
        // Lets the phrase sit a few pixels off: 5 px at scale 1, and never less than 3.
        int margin = Math.Max(3, (int)Math.Ceiling(5 * hint.Scale));
        var search = Clip(new(x - margin, y - margin, hint.Zoom.Width + 2 * margin, hint.Zoom.Height + 2 * margin), region.Size());
        if (search.Width < hint.Zoom.Width || search.Height < hint.Zoom.Height) return false;
        using var view = new Mat(region, search); using var score = new Mat();
        Cv2.MatchTemplate(view, hint.Zoom, score, TemplateMatchModes.CCoeffNormed, hint.ZoomMask);
        // One passing score position is enough; non-finite values and values above 1, beyond a
        // small float tolerance, are ignored.
        for (int py = 0; py < score.Rows; py++)
            for (int px = 0; px < score.Cols; px++)
                if (float.IsFinite(score.At<float>(py, px)) && score.At<float>(py, px) >= threshold && score.At<float>(py, px) <= 1.00001f)
                    return true;
        return false;
    }

    /// <summary>
    /// Intersects rect with the image, and a rect wholly outside ends with zero width or height,
    /// which callers reject as too small; (-5, 10, 20, 5) in 100x12 becomes (0, 10, 15, 2).
    /// </summary>
    private static Rect Clip(Rect rect, Size size)
    {
        int left = Math.Clamp(rect.X, 0, size.Width), top = Math.Clamp(rect.Y, 0, size.Height);
        return new(left, top, Math.Max(0, Math.Min(rect.Right, size.Width) - left), Math.Max(0, Math.Min(rect.Bottom, size.Height) - top));
    }
    public void Dispose() { foreach (var t in templates) { t.Exit.Dispose(); t.ExitCore.Dispose(); t.Zoom.Dispose(); t.ZoomMask.Dispose(); } }
    /// <summary>
    /// Exit is the scaled key, ExitCore is the key minus Inset on each side, and Zoom and ZoomMask
    /// are the scaled phrase and its mask.
    /// </summary>
    private sealed record HintPair(Mat Exit, Mat ExitCore, int Inset, Mat Zoom, Mat ZoomMask, double Gap, double OffsetY, double Scale, int Family, double ReferenceHeight, bool Action);
}
