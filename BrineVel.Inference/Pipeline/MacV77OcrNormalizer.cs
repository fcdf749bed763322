/*
 * Turns OCR output and item crops into catalog-backed recognition results. Header bands of each
 * item image are cropped and read in one batched OCR call. Images whose lines don't resolve are
 * retried with upscaled and sharpened copies, and readings are deduplicated by normalized text
 * before Normalize matches them against the item catalog. Stack quantities follow the same
 * batch-then-augment pattern on the bottom-right corner, and all readings go to
 * StackQuantityPolicy with a cap of 60. A separate path samples pixels from a crop and maps their
 * median hue to a class from 1 to 6, while Load only checks metadata files against SHA-256 hashes
 * and JSON syntax.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BrineVel.Inference.Ocr;
using BrineVel.Inference.Postprocessing;
using BrineVel.Recognition;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

public sealed class MacV77OcrNormalizer : IItemOcrNormalizer
{
    /// <summary>
    /// Shared default resolver used for whole-item matching and caliber lookups.
    /// </summary>
    private readonly CatalogTextResolver textResolver = CatalogTextResolver.Default;

    public static MacV77OcrNormalizer Load(
        string iconManifestPath,
        string expectedSha256,
        string? valueCatalogPath = null,
        string? expectedValueCatalogSha256 = null,
        string? rarityCatalogPath = null,
        string? expectedRarityCatalogSha256 = null)
    {
        // Files are checked in order (manifest, value catalog, rarity catalog), so the first
        // failing file aborts loading; the instance takes nothing from their contents.
        Verify(iconManifestPath, expectedSha256);
        VerifyOptional(valueCatalogPath, expectedValueCatalogSha256);
        VerifyOptional(rarityCatalogPath, expectedRarityCatalogSha256);
        return new MacV77OcrNormalizer();
    }

    private static void VerifyOptional(string? path, string? sha256)
    {
        // Giving neither a path nor a hash skips the check entirely.
        if (path is null && sha256 is null)
        {
            return;
        }

        // A path without a hash, or a hash without a path, throws rather than skipping; whitespace
        // counts as missing.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(sha256))
        {
            throw new ArgumentException("元数据路径和 SHA-256 必须同时提供。");
        }

        Verify(path, sha256);
    }

    private static void Verify(string path, string sha256)
    {
        var bytes = File.ReadAllBytes(path);
        // Convert.ToHexString yields uppercase hex, so the expected hash may be given in either
        // case; a mismatch throws before any parsing.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("元数据 SHA-256 不匹配。");
        }

        // Parsing only proves the bytes are well-formed JSON; a syntax error throws, and the
        // document is disposed at once.
        using var _ = JsonDocument.Parse(bytes);
    }

    public ItemRecognitionCandidate? Normalize(BgraImage image, IReadOnlyList<OcrTextLine> lines)
    {
        // Only lines with a finite confidence of at least 0.9 take part, so NaN and infinite
        // scores are dropped along with weak reads.
        var reliable = lines
            .Where(e => float.IsFinite(e.Confidence) && e.Confidence >= 0.9f)
            .ToArray();
        var exact = textResolver.Resolve(reliable.Select(e => e.Text));
        if (exact is null)
        {
            return null;
        }

        // The candidate's confidence is that of the weakest reliable line: lines at 0.97 and 0.92
        // give 0.92. Ammunition is tagged OcrAmmo and every other kind OcrExact.
        return new(exact.Name, reliable.Min(e => e.Confidence), exact.Kind == ItemKind.Ammunition
            ? RecognitionCandidateSource.OcrAmmo
            : RecognitionCandidateSource.OcrExact);
    }

    public bool NeedsLocalizedOcr(
        IReadOnlyList<ClassificationResult> target,
        IReadOnlyList<ClassificationResult> general,
        IReadOnlyList<OcrTextLine> associatedFrameLines)
    {
        // A caliber key read from the frame's own lines is enough to request localized OCR,
        // without consulting the classifiers.
        if (GetAmmoCaliberKey(associatedFrameLines) is not null)
        {
            return true;
        }

        // Otherwise only the top entry of the general list decides; an empty list yields false.
        var top = general.FirstOrDefault();
        return top is not null && IsAmmoCandidate(top.Name);
    }

    public bool IsAmmoCandidate(string name)
    {
        return ItemDefinitionCatalog.Default.IsAmmunition(name);
    }

    public string? GetAmmoCaliberKey(IReadOnlyList<OcrTextLine> lines)
    {
        // Uses the same 0.9 threshold as Normalize; a NaN confidence fails the comparison and is
        // dropped.
        return textResolver.UniqueCaliber(lines.Where(e => e.Confidence >= 0.9f)
                                     .Select(e => e.Text));
    }

    /// <summary>
    /// Always reports no unsupported variant, so callers never reject ammunition for that reason.
    /// </summary>
    public bool HasUnsupportedExplicitAmmoVariant(IReadOnlyList<OcrTextLine> lines) => false;

    internal static bool IsAmmunition(string name, string caliberKey)
    {
        // True only when the name is in the catalog, is ammunition, and its category maps to this
        // exact caliber key under ordinal string equality.
        return ItemDefinitionCatalog.Default.TryGet(name, out var item) &&
               item.Kind == ItemKind.Ammunition &&
               CatalogTextResolver.CaliberKey(item.Category) == caliberKey;
    }

    internal string? Resolve(string caliberKey, int rarity)
    {
        // The key is run through UniqueCaliber as a one-element text list before it is compared
        // with each item's category key.
        var caliber = textResolver.UniqueCaliber([caliberKey]);
        var matches = ItemDefinitionCatalog.Default.Items.Where(item =>
            item.Kind == ItemKind.Ammunition &&
            CatalogTextResolver.CaliberKey(item.Category) == caliber &&
            item.Rarity == rarity).ToArray();
        // Returns a name only when exactly one ammunition item shares both caliber and rarity; no
        // match or several matches give null.
        return matches.Length == 1 ? matches[0].Name : null;
    }

    internal IReadOnlyList<ItemRecognitionCandidate> Evaluate(IReadOnlyList<OcrTextLine> lines)
    {
        // Runs the text-only matching path with an empty 0×0 image and returns zero or one
        // candidate.
        var candidate = Normalize(new BgraImage([], 0, 0, 0), lines);
        return candidate is null ? [] : [candidate];
    }

    /// <summary>
    /// Lines whose TextKey values are equal under ordinal comparison are treated as the same text
    /// when deduplicating.
    /// </summary>
    private static string ObservedKey(string text) => CatalogTextResolver.TextKey(text);

    public IReadOnlyList<OcrTextLine> RecognizeLocalized(IRapidOcrEngine ocr, BgraImage image)
    {
        // Runs the batch path with a one-image list and returns that image's entry.
        return RecognizeLocalizedBatch(ocr, [image])[0];
    }

    public IReadOnlyList<IReadOnlyList<OcrTextLine>> RecognizeLocalizedBatch(
        IRapidOcrEngine ocr,
        IReadOnlyList<BgraImage> images)
    {
        ArgumentNullException.ThrowIfNull(ocr);
        ArgumentNullException.ThrowIfNull(images);
        if (images.Count == 0)
        {
            return [];
        }

        // Each work entry is one header crop. Owner is its index in images, Bounds are in
        // source-image coordinates, and Lines collects every accepted reading of that crop across
        // both OCR passes.
        var work = new List<(int Owner, DetectionBounds Bounds, BgraImage Image, List<OcrTextLine> Lines)>();
        for (var owner = 0; owner < images.Count; ++owner)
        {
            // A null image throws before any OCR runs.
            var image = images[owner] ?? throw new ArgumentException("局部 OCR 图像不得为 null。", nameof(images));
            // Each image adds up to two crops, taken from the bands in Candidates; an image too
            // small for both bands adds none.
            foreach (var bounds in Candidates(image))
            {
                var crop = BgraCropper.Copy(image.Pixels, image.Width, image.Height, image.Stride, bounds, padding: 0);
                work.Add((owner, bounds, crop, []));
            }
        }

        // When no image produced a crop, the result still holds one empty list per image.
        if (work.Count == 0)
        {
            return Finish();
        }

        // All crops go to the engine in one call, and results are matched back to work entries by
        // position, which is why the counts must agree.
        var decoded = ocr.RecognizeTextRegions(work.Select(e => new OcrImageBuffer(
            e.Image.Pixels,
            e.Image.Width,
            e.Image.Height,
            e.Image.Stride)).ToArray());
        if (decoded.Count != work.Count)
        {
            throw new InvalidOperationException("批量局部 OCR 结果数量与标题区域数量不一致。");
        }

        for (var index = 0; index < work.Count; ++index)
        {
            Add(index, decoded[index]);
        }

        // Finish recomputes from the Lines lists each time it is called, so it can be called again
        // after they grow.
        var direct = Finish();

        // An image is weak when its deduplicated direct lines don't resolve to a catalog item
        // through Normalize, for example because every line scored under 0.9.
        var weak = Enumerable.Range(0, images.Count)
            .Where(owner => Normalize(images[owner], direct[owner]) is null)
            .ToHashSet();
        if (weak.Count == 0)
        {
            return direct;
        }

        var augmented = new List<(int Owner, BgraImage Image)>();
        for (var index = 0; index < work.Count; ++index)
        {
            if (weak.Contains(work[index].Owner))
            {
                // Each crop of a weak image adds two augmented copies. The first tuple slot here
                // holds the work index, not the image index, so each augmented reading lands in
                // the Lines of the crop it came from.
                augmented.AddRange(Augmentations(work[index].Image).Select(image => (index, image)));
            }
        }

        // Weak images that had no crops contribute nothing, so this list can be empty.
        if (augmented.Count == 0)
        {
            return direct;
        }

        var decodedAugmented = ocr.RecognizeTextRegions(augmented.Select(item => new OcrImageBuffer(
            item.Image.Pixels,
            item.Image.Width,
            item.Image.Height,
            item.Image.Stride)).ToArray());
        if (decodedAugmented.Count != augmented.Count)
        {
            throw new InvalidOperationException("批量增强 OCR 结果数量与标题区域数量不一致。");
        }

        for (var index = 0; index < augmented.Count; ++index)
        {
            // Finish keeps the highest-confidence line per key, so a better augmented reading
            // replaces a weaker direct one with the same key.
            Add(augmented[index].Owner, decodedAugmented[index]);
        }

        return Finish();

        void Add(int index, CtcDecodedText text)
        {
            // Blank, non-finite and below-0.3 readings are dropped. This bar is far below
            // Normalize's 0.9, so kept lines can still leave an image weak.
            if (string.IsNullOrWhiteSpace(text.Text) || !float.IsFinite(text.Confidence) || text.Confidence < 0.3f)
            {
                return;
            }

            var bounds = work[index].Bounds;
            // The engine returns one text per region, so the line's polygon is the crop rectangle
            // itself, clockwise from its top-left corner.
            work[index].Lines.Add(new OcrTextLine(
                text.Text.Trim(),
                text.Confidence,
                [(bounds.Left, bounds.Top), (bounds.Right, bounds.Top), (bounds.Right, bounds.Bottom), (bounds.Left, bounds.Bottom)]));
        }

        // For each image, in input order, collects the lines of all its crops and keeps the
        // highest-confidence line per ObservedKey; on ties the stable sort keeps the first line
        // seen.
        IReadOnlyList<IReadOnlyList<OcrTextLine>> Finish() =>
            Enumerable.Range(0, images.Count)
                .Select(owner => (IReadOnlyList<OcrTextLine>)work
                    .Where(item => item.Owner == owner)
                    .SelectMany(item => item.Lines)
                    .GroupBy(line => ObservedKey(line.Text), StringComparer.Ordinal)
                    .Select(group => group.OrderByDescending(line => line.Confidence).First())
                    .ToArray())
                .ToArray();
    }

    public bool CanReuseLocalizedBatchForDetection(IReadOnlyList<BgraImage> images)
    {
        ArgumentNullException.ThrowIfNull(images);
        // A single image is accepted without inspecting its bands.
        if (images.Count == 1)
        {
            return true;
        }

        foreach (var image in images)
        {
            ArgumentNullException.ThrowIfNull(image);
            var candidates = Candidates(image).ToArray();
            // Every image must yield exactly two header bands, or the whole batch is rejected.
            if (candidates.Length != 2)
            {
                return false;
            }

            foreach (var bounds in candidates)
            {
                // Band edges are snapped outward to whole pixels and clamped so that each side is
                // at least one pixel long.
                var left = Math.Clamp((int)Math.Floor(bounds.Left), 0, image.Width - 1);
                var top = Math.Clamp((int)Math.Floor(bounds.Top), 0, image.Height - 1);
                var right = Math.Clamp((int)Math.Ceiling(bounds.Right), left + 1, image.Width);
                var bottom = Math.Clamp((int)Math.Ceiling(bounds.Bottom), top + 1, image.Height);
                // Rejects a band wider than 320:48 (about 6.7:1), using long products so they
                // cannot overflow. For 200×100 the first band is 168×28, and 8064 ≤ 8960 passes;
                // at 400×100 it is 336×28 and fails.
                if ((long)(right - left) * 48 > (long)(bottom - top) * 320)
                {
                    return false;
                }
            }
        }

        // Reached only with zero images or with several; an empty list returns false.
        return images.Count > 0;
    }

    /// <summary>
    /// The first band spans 4–88% of the width, from 4% of the height down to 32% (at least 22 px,
    /// never past the bottom). The second spans 3% to the right edge and down to 45% (at least 34
    /// px). Bands under 8 px are dropped: a 9 px wide image keeps only the second band (8.73 px
    /// wide against 7.56).
    /// </summary>
    private static IEnumerable<DetectionBounds> Candidates(BgraImage image) =>
        new DetectionBounds[]
        {
            new(image.Width * 0.04f, image.Height * 0.04f, image.Width * 0.88f, Math.Min(image.Height, Math.Max(22f, image.Height * 0.32f))),
            new(image.Width * 0.03f, image.Height * 0.03f, image.Width, Math.Min(image.Height, Math.Max(34f, image.Height * 0.45f)))
        }.Where(bounds => bounds.Width >= 8f && bounds.Height >= 8f);

    public IReadOnlyList<OcrTextLine> RecognizeLocalizedWithDetection(IRapidOcrEngine ocr, BgraImage image)
    {
        // Full-image detection lines come first in the merge, so they keep their position when
        // keys repeat; the higher confidence still wins.
        return Merge(ocr.Recognize(image.Span, image.Width, image.Height, image.Stride), RecognizeLocalizedBatch(ocr, [image])[0]);
    }

    public IReadOnlyList<OcrTextLine> RecognizeLocalizedWithDetection(
        IRapidOcrEngine ocr,
        BgraImage image,
        IReadOnlyList<OcrTextLine> existingLocalizedLines)
    {
        ArgumentNullException.ThrowIfNull(existingLocalizedLines);
        // Reuses localized lines the caller already has, so only the full-image recognition runs
        // here.
        return Merge(ocr.Recognize(image.Span, image.Width, image.Height, image.Stride), existingLocalizedLines);
    }

    /// <summary>
    /// Concatenates both lists and keeps the highest-confidence line per ObservedKey. Groups come
    /// out in first-seen order, so keys from c precede new keys from d.
    /// </summary>
    private static IReadOnlyList<OcrTextLine> Merge(
        IReadOnlyList<OcrTextLine> c,
        IReadOnlyList<OcrTextLine> d) =>
        c.Concat(d)
            .GroupBy(e => ObservedKey(e.Text), StringComparer.Ordinal)
            .Select(e => e.OrderByDescending(e => e.Confidence).First())
            .ToArray();

    public IReadOnlyList<int?> RecognizeStackQuantitiesBatch(IRapidOcrEngine ocr, IReadOnlyList<BgraImage> images)
    {
        ArgumentNullException.ThrowIfNull(ocr);
        ArgumentNullException.ThrowIfNull(images);
        if (images.Count == 0)
        {
            return [];
        }

        var work = new List<(int Owner, BgraImage Image)>();
        for (var owner = 0; owner < images.Count; ++owner)
        {
            var image = images[owner] ?? throw new ArgumentException("堆叠数量 OCR 图像不得为 null。", nameof(images));
            // The quantity is read from the bottom-right corner, starting at 55% of the width and
            // 70% of the height. A 100×100 image gives a 45×30 crop, while a 100×20 image gives
            // 45×6 and is skipped.
            var crop = new DetectionBounds(image.Width * 0.55f, image.Height * 0.70f, image.Width, image.Height);
            if (crop.Width < 8f || crop.Height < 8f)
            {
                continue;
            }
            var cropped = BgraCropper.Copy(image.Pixels, image.Width, image.Height, image.Stride, crop, padding: 0);
            work.Add((owner, cropped));
        }

        // Every image has a reading list, so a skipped image still gets a slot in the result.
        var readings = Enumerable.Range(0, images.Count)
            .Select(_ => new List<QuantityReading>())
            .ToArray();
        if (work.Count == 0)
        {
            return readings.Select(_ => (int?)null).ToArray();
        }

        var decoded = ocr.RecognizeTextRegions(work.Select(e => new OcrImageBuffer(
            e.Image.Pixels,
            e.Image.Width,
            e.Image.Height,
            e.Image.Stride)).ToArray());
        if (decoded.Count != work.Count)
        {
            throw new InvalidOperationException("数量 OCR 批次长度不一致。");
        }

        var augmented = new List<(int Owner, BgraImage Image)>();
        for (var index = 0; index < decoded.Count; ++index)
        {
            var text = decoded[index];
            var predicted = work[index];
            // Every first-pass reading is kept, whatever its confidence, and later resolved
            // together with any retries.
            readings[predicted.Owner].Add(new(text.Text, text.Confidence));
            // A crop is retried with two augmented copies when its read is non-finite, below 0.97,
            // or doesn't parse as a count within the cap of 60.
            if (!float.IsFinite(text.Confidence) ||
                text.Confidence < 0.97f ||
                !TryParse(text.Text, out _))
            {
                foreach (var image in Augmentations(predicted.Image))
                {
                    augmented.Add((predicted.Owner, image));
                }
            }
        }

        if (augmented.Count > 0)
        {
            var decodedAugmented = ocr.RecognizeTextRegions(augmented.Select(e =>
                new OcrImageBuffer(e.Image.Pixels, e.Image.Width, e.Image.Height, e.Image.Stride)).ToArray());
            if (decodedAugmented.Count != augmented.Count)
            {
                throw new InvalidOperationException("增强数量 OCR 批次长度不一致。");
            }

            for (var index = 0; index < decodedAugmented.Count; ++index)
            {
                var text = decodedAugmented[index];
                // Here Owner is the image index, so augmented readings join that image's list.
                readings[augmented[index].Owner].Add(new(text.Text, text.Confidence));
            }
        }

        // Each image's readings are resolved together, using the same cap of 60 as TryParse.
        return readings.Select(e => StackQuantityPolicy.Resolve(e, 60)).ToArray();
    }

    /// <summary>
    /// Shares the cap of 60 with the final resolution, so the retry decision and the result use the
    /// same limit.
    /// </summary>
    internal static bool TryParse(string text, out int value) =>
        StackQuantityPolicy.TryParse(text, 60, out value);

    private static IReadOnlyList<BgraImage> Augmentations(BgraImage crop)
    {
        // Wraps the crop's pixel array as a four-channel 8-bit Mat, using the crop's stride.
        using var source = Mat.FromPixelData(crop.Height, crop.Width, MatType.CV_8UC4, crop.Pixels, crop.Stride);
        // Crops whose longer side is under 120 px are enlarged 4×, others 3×: a 60×20 crop becomes
        // 240×80.
        var scale = Math.Max(crop.Width, crop.Height) < 120 ? 4 : 3;
        using var resized = new Mat();
        Cv2.Resize(source,
                   resized,
                   new(crop.Width * scale, crop.Height * scale),
                   interpolation: InterpolationFlags.Cubic);
        using var gray = new Mat();
        Cv2.CvtColor(resized, gray, ColorConversionCodes.BGRA2GRAY);
        // Contrast-limited equalization, with clip limit 2.4 over an 8×8 tile grid, evens out
        // local contrast on the grayscale.
        using var clahe = Cv2.CreateCLAHE(2.4, new Size(8, 8));
        using var equalized = new Mat();
        clahe.Apply(gray, equalized);
        using var blurred = new Mat();
        // A size of (0,0) lets OpenCV derive the kernel size from sigma 1.2.
        Cv2.GaussianBlur(equalized, blurred, new(0, 0), 1.2);
        using var highBoost = new Mat();
        // Unsharp masking as 1.65·equalized − 0.65·blurred, saturated to 0–255. The weights sum to
        // 1, so flat areas keep their level while edges are boosted.
        Cv2.AddWeighted(equalized, 1.65, blurred, -0.65, 0, highBoost);
        using var highBoostBgra = new Mat();
        // Converted back to four channels so both outputs share the layout that ToImage and the
        // OCR buffers read.
        Cv2.CvtColor(highBoost, highBoostBgra, ColorConversionCodes.GRAY2BGRA);
        // Both images have the enlarged size; the first keeps colour and the second is the
        // sharpened grayscale.
        return [ToImage(resized), ToImage(highBoostBgra)];
    }

    private static BgraImage ToImage(Mat mat)
    {
        // Reading as Vec4b needs a four-channel 8-bit Mat. Bytes are copied into a tightly packed
        // buffer whose stride is width × 4.
        mat.GetArray(out Vec4b[] v4);
        var pixels = new byte[v4.Length * 4];
        for (var i = 0; i < v4.Length; i++)
        {
            var o = i * 4;
            pixels[o] = v4[i].Item0;
            pixels[o + 1] = v4[i].Item1;
            pixels[o + 2] = v4[i].Item2;
            pixels[o + 3] = v4[i].Item3;
        }

        return new(pixels, mat.Width, mat.Height, mat.Width * 4);
    }

    /// <summary>
    /// Classifies a single crop by colour; no OCR is involved.
    /// </summary>
    internal int? EvaluateStackQuantityBatch(BgraImage crop) =>
        EvaluateBatch(crop);

    private static int? EvaluateBatch(BgraImage image)
    {
        using var source = Mat.FromPixelData(
            image.Height,
            image.Width,
            MatType.CV_8UC4,
            image.Pixels,
            image.Stride);
        // Radii scale with the shorter side and are clamped to 5–10 and 6–12 px. For a 100×80
        // crop, 80·0.08=6.4 gives 6 and 80·0.11=8.8 gives 8.
        var borderWidth = Math.Max(5, Math.Min(10, (int)(Math.Min(image.Width, image.Height) * .08)));
        var markerRadius = Math.Max(6, Math.Min(12, (int)(Math.Min(image.Width, image.Height) * .11)));
        // Four samples, in order: a disc at 38% width and 84% height, a disc located from the
        // largest bright or coloured blob, a disc inset from the top-right corner, and the crop's
        // outer frame.
        Vec3b[][] samples =
        [
            Rosette(source, (int)(image.Width * .38), (int)(image.Height * .84), borderWidth),
            Rosette(source),
            Rosette(source, image.Width - markerRadius - 5, markerRadius + 5, markerRadius),
            Observed(source)
        ];
        foreach (var sample in samples)
        {
            // All four samples are gathered first, but the first one that classifies decides the
            // result.
            var result = Classify(sample);
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    private static int? Classify(IReadOnlyList<Vec3b> observed)
    {
        // Fewer than 12 pixels cannot be classified; this includes the empty result of a blob
        // search that found nothing.
        if (observed.Count < 12)
        {
            return null;
        }

        // Keeps pixels brighter than 30 that are either saturated (at least 35 of 255) or not near
        // white (max ≤ 225), so dark and washed-out pixels don't sway the median.
        var colored = observed.Where(pixel =>
        {
            var max = Math.Max(pixel.Item0, Math.Max(pixel.Item1, pixel.Item2));
            var min = Math.Min(pixel.Item0, Math.Min(pixel.Item1, pixel.Item2));
            var saturation = max == 0 ? 0 : (max - min) * 255 / max;
            return max > 30 && (saturation >= 35 || max <= 225);
        }).ToArray();
        // If fewer than 12 pixels survive the filter, all sampled pixels are used instead.
        var active = colored.Length >= 12 ? colored : observed.ToArray();
        // Each channel's median is taken separately, so the representative colour need not match
        // any sampled pixel.
        var representative = new Vec3b(
            Median(active, pixel => pixel.Item0),
            Median(active, pixel => pixel.Item1),
            Median(active, pixel => pixel.Item2));
        using var rgb = Mat.FromPixelData(1, 1, MatType.CV_8UC3, new[] { representative });
        using var hsv = new Mat();
        // Samples are stored in RGB order, hence RGB2HSV. For 8-bit images OpenCV's hue runs 0–179
        // (degrees halved), and saturation and value run 0–255.
        Cv2.CvtColor(rgb, hsv, ColorConversionCodes.RGB2HSV);
        var p = hsv.At<Vec3b>(0, 0);
        var h = p.Item0;
        var s = p.Item1;
        var v = p.Item2;
        // Grey or white (s ≤ 28, v ≥ 82) is class 1, and anything else too dark or too grey
        // returns null. For example, RGB (40,160,60) gives v=160, s=191 and hue 70°, stored as 35,
        // so class 2.
        if (s <= 28 && v >= 82) return 1;
        if (v < 32 || s < 22) return null;
        if (h is >= 35 and <= 82) return 2;
        if (h is >= 83 and <= 117) return 3;
        if (h is >= 118 and <= 160) return 4;
        // Hue 10–34 is class 5; the remaining hues, 0–9 and 161–179, sit at the red end of the
        // wheel and give 6.
        if (h is >= 10 and <= 34) return 5;
        return h is > 9 and < 161 ? null : 6;
    }

    /// <summary>
    /// Masks pixels that are coloured and not dark (v&gt;70, s&gt;25) or bright and greyish
    /// (v&gt;125, s&lt;45), then picks the largest outer contour with an area of at least 120 px².
    /// </summary>
    private static Vec3b[] Rosette(Mat source)
    {
        using var rgb = new Mat();
        Cv2.CvtColor(source, rgb, ColorConversionCodes.BGRA2RGB);
        using var hsv = new Mat();
        Cv2.CvtColor(rgb, hsv, ColorConversionCodes.RGB2HSV);
        hsv.GetArray(out Vec3b[] pixels);
        var mask = new byte[pixels.Length];
        for (var i = 0; i < pixels.Length; ++i)
        {
            var pixel = pixels[i];
            mask[i] = pixel.Item2 > 70 && pixel.Item1 > 25 || pixel.Item2 > 125 && pixel.Item1 < 45
                ? (byte)255
                : (byte)0;
        }

        using var maskMat = Mat.FromPixelData(source.Height, source.Width, MatType.CV_8UC1, mask);
        Cv2.FindContours(maskMat,
                         out var contours,
                         out _,
                         RetrievalModes.External,
                         ContourApproximationModes.ApproxSimple);
        var contour = contours
                      .Where(contour => Cv2.ContourArea(contour) >= 120)
                      .OrderByDescending(candidate => Cv2.ContourArea(candidate))
                      .FirstOrDefault();
        if (contour is null)
        {
            return [];
        }

        var bounds = Cv2.BoundingRect(contour);
        // A blob whose bounding box is under 14 px on either side yields no samples, so Classify
        // skips this source.
        if (bounds.Width < 14 || bounds.Height < 14)
        {
            return [];
        }

        // The sub-Mat over the bounding box still holds BGRA pixels for the disc sampler, and the
        // disc sits 5 px in from its top-right corner.
        using var localized = new Mat(source, bounds);
        var markerRadius = Math.Max(6, Math.Min(12, (int)(Math.Min(localized.Width, localized.Height) * .11)));
        return Rosette(localized,
                       localized.Width - markerRadius - 5,
                       markerRadius + 5,
                       markerRadius);
    }

    private static Vec3b[] Rosette(Mat source, int centerX, int centerY, int radius)
    {
        // The centre is clamped so the whole disc stays inside the image. This needs each side to
        // be at least 2·radius+1 pixels; otherwise Math.Clamp throws because its minimum exceeds
        // its maximum.
        centerX = Math.Clamp(centerX, radius, source.Width - radius - 1);
        centerY = Math.Clamp(centerY, radius, source.Height - radius - 1);
        var pixels = new List<Vec3b>();
        for (var y = centerY - radius; y <= centerY + radius; ++y)
        for (var x = centerX - radius; x <= centerX + radius; ++x)
        {
            // Keeps points with dx²+dy² ≤ r²: radius 5 yields 81 pixels and radius 6 yields 113,
            // both above Classify's minimum of 12.
            if ((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY) > radius * radius)
            {
                continue;
            }

            var pixel = source.At<Vec4b>(y, x);
            // Reorders BGRA into RGB for Classify.
            pixels.Add(new(pixel.Item2, pixel.Item1, pixel.Item0));
        }

        return pixels.ToArray();
    }

    private static Vec3b[] Observed(Mat source)
    {
        // Samples a frame along all four edges, 8% of each dimension thick but at least 2 px. For
        // 100×50 that is 8 px at the left and right and 4 px at the top and bottom.
        var border = Math.Max(2, (int)(source.Width * .08));
        var vertical = Math.Max(2, (int)(source.Height * .08));
        var pixels = new List<Vec3b>();
        for (var y = 0; y < source.Height; ++y)
        for (var x = 0; x < source.Width; ++x)
        {
            if (y < vertical || y >= source.Height - vertical || x < border || x >= source.Width - border)
            {
                var pixel = source.At<Vec4b>(y, x);
                pixels.Add(new(pixel.Item2, pixel.Item1, pixel.Item0));
            }
        }

        return pixels.ToArray();
    }

    private static byte Median(
        Vec3b[] pixels,
        Func<Vec3b, byte> channel)
    {
        var values = pixels.Select(channel).Order().ToArray();
        // For even counts this takes the upper middle: values 10, 20, 30, 40 give 30.
        return values[values.Length / 2];
    }
}
