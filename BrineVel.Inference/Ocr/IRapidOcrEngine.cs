/*
 * Defines the OCR result records and the engine contract, plus a greedy CTC decoder. The two
 * default methods reduce to the span-based Recognize: one unwraps a memory block, the other runs
 * each region as a whole frame. Decode turns per-step class scores into text and a mean
 * confidence, with class 0 reserved as the blank.
 */
using BrineVel.Inference.Preprocessing;

namespace BrineVel.Inference.Ocr;

public sealed record OcrTextLine(string Text, float Confidence, IReadOnlyList<(float X, float Y)> Polygon);

public interface IRapidOcrEngine : IDisposable
{
    IReadOnlyList<OcrTextLine> Recognize(ReadOnlySpan<byte> bgra, int width, int height, int stride);
    /// <summary>
    /// Lets a caller that holds a memory block rather than a span reach the span-based Recognize
    /// unchanged.
    /// </summary>
    IReadOnlyList<OcrTextLine> RecognizeMemory(ReadOnlyMemory<byte> bgra, int width, int height, int stride) => Recognize(bgra.Span, width, height, stride);
    /// <summary>
    /// Returns one entry per region, in region order: only the first recognized line of each region
    /// is kept, and a region with no line gives empty text with confidence 0.
    /// </summary>
    IReadOnlyList<CtcDecodedText> RecognizeTextRegions(IReadOnlyList<OcrImageBuffer> regions) => regions.Select(a => Recognize(a.Bgra, a.Width, a.Height, a.Stride).FirstOrDefault()).Select(a => a is null ? new CtcDecodedText(string.Empty, 0) : new CtcDecodedText(a.Text, a.Confidence)).ToArray();
}

public sealed record CtcDecodedText(string Text, float Confidence);

public static class CtcLabelDecoder
{
    /// <summary>
    /// Expects scores laid out as [batch, time, class] row-major. Each step takes the highest
    /// score, repeats of the previous winner collapse, and blank (index 0) is dropped. Example with
    /// classes blank,a,b and winners 1,1,0,1,2: a, skip, blank, a, b gives "aab", scored by the
    /// mean of those three winning scores.
    /// </summary>
    public static IReadOnlyList<CtcDecodedText> Decode(ReadOnlySpan<float> predictions, int batchSize, int timeSteps, IReadOnlyList<string> characters)
    {
        ArgumentNullException.ThrowIfNull(characters);
        // At least two classes are needed: the blank plus one character.
        if (batchSize <= 0 || timeSteps <= 0 || characters.Count <= 1) throw new ArgumentOutOfRangeException(nameof(batchSize));
        // checked makes an overflowing product throw OverflowException instead of wrapping.
        if (predictions.Length != checked(batchSize * timeSteps * characters.Count)) throw new ArgumentException("CTC 输出长度与维度不一致。", nameof(predictions));
        var results = new CtcDecodedText[batchSize];
        for (var batch = 0; batch < batchSize; batch++)
        {
            var text = new System.Text.StringBuilder(); var confidence = 0.0; var count = 0; var previous = -1;
            for (var time = 0; time < timeSteps; time++)
            {
                // Ties keep the lower index because only a strictly larger value replaces the
                // current best.
                var offset = (batch * timeSteps + time) * characters.Count; var best = 0; var score = predictions[offset];
                if (!float.IsFinite(score)) throw new ArgumentException("CTC 输出包含非有限数值。", nameof(predictions));
                for (var i = 1; i < characters.Count; i++)
                {
                    var value = predictions[offset + i];
                    if (!float.IsFinite(value)) throw new ArgumentException("CTC 输出包含非有限数值。", nameof(predictions));
                    if (value > score) { best = i; score = value; }
                }
                // A blank between two identical winners resets previous, so the character can
                // repeat in the output.
                if (best != previous)
                {
                    previous = best;
                    if (best != 0) { text.Append(characters[best]); confidence += score; count++; }
                }
            }
            // With no emitted characters the confidence is 0 rather than a division by zero.
            results[batch] = new CtcDecodedText(text.ToString(), count == 0 ? 0 : (float)(confidence / count));
        }
        return results;
    }
}

/// <summary>
/// ScaleX and ScaleY convert detection-map coordinates back into the prepared frame.
/// </summary>
public sealed record OcrDetectionTensor(ImageTensor Tensor, float ScaleX, float ScaleY);

public sealed record OcrDetectionCandidate(OcrQuadrilateral Box, float Score);
