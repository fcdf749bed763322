/*
 * Runs an ONNX recognition model over cropped BGRA text lines and decodes its per-timestep
 * character scores with the embedded character map. The constructor requires a model with exactly
 * one input and one output. RecognizeLine handles a single crop; RecognizeLines sorts crops by
 * aspect ratio and runs them in groups of six that share one padded width. A single lock
 * serializes every session run with disposal. Each output must be batch x timesteps x character
 * count before it reaches CtcLabelDecoder.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrineVel.Inference.Ocr;

/// <summary>Text-line recognition through the pinned RapidOCR recognition model.</summary>
public sealed class RapidOcrLineRecognizer : IDisposable
{
    private readonly InferenceSession _session;
    private readonly OnnxDynamicContract? _dynamicContract;
    private readonly IReadOnlyList<string> _characterMap;
    /// <summary>
    /// Guards both _session.Run and _disposed, so Dispose cannot release the session while a run is
    /// in progress.
    /// </summary>
    private readonly object _lock = new();
    private bool _disposed;

    public RapidOcrLineRecognizer(VerifiedModelPackage package)
        : this(RapidOcrAssetSet.FromPackage(package))
    {
    }

    /// <summary>Takes the asset set a caller already read, so the package is not read again.</summary>
    internal RapidOcrLineRecognizer(RapidOcrAssetSet assets)
    {
        _characterMap = assets.CharacterMap;
        _dynamicContract = assets.RecognitionModel.DynamicContract;
        _session = VerifiedFileReader.CreateOrtSession(assets.RecognitionModel);
        // A constructor that throws never gives the caller a Dispose call, so the session is
        // released here before the exception.
        if (_session.InputMetadata.Count != 1 || _session.OutputMetadata.Count != 1)
        {
            _session.Dispose();
            throw new ModelPackageException("RapidOCR 识别模型输入输出数量不符合批准契约。");
        }
    }

    /// <summary>
    /// Equals the last output dimension that both recognition methods require.
    /// </summary>
    public int CharacterCount => _characterMap.Count;

    /// <summary>Recognizes one cropped text line without cross-line batch padding or width dependencies.</summary>
    public CtcDecodedText RecognizeLine(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // Preprocessing and contract checks happen outside the lock, so a large crop does not hold
        // up other callers while it is converted.
        var tensor = RapidOcrLinePreprocessor.Prepare(bgra, width, height, stride).Tensor;
        _dynamicContract?.ValidateInput(tensor.Batch, tensor.Height, tensor.Width, "rapidocr-recognition");
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var denseTensor = new DenseTensor<float>(tensor.Data, tensor.Dimensions, reverseStride: false);
            var inputs = new[] { NamedOnnxValue.CreateFromTensor(_session.InputNames.Single(), denseTensor) };
            using var outputs = _session.Run(inputs);
            var tensor0 = outputs.Single().AsTensor<float>();
            var dimensions = tensor0.Dimensions.ToArray();
            // dimensions[1] is the timestep count passed to the decoder; a character-count
            // mismatch means the model and the embedded map disagree.
            if (dimensions.Length != 3 || dimensions[0] != 1 || dimensions[2] != _characterMap.Count)
            {
                throw new ModelPackageException($"RapidOCR CTC 输出维度与内嵌字符表不一致：[{string.Join(',', dimensions)}] / {_characterMap.Count}");
            }
            // The batch size is 1, so the decoder returns exactly one entry.
            return CtcLabelDecoder.Decode(tensor0.ToArray(), 1, dimensions[1], _characterMap).Single();
        }
    }

    /// <summary>
    /// Recognizes independently cropped lines by batching the RapidOCR recognition network.
    ///
    /// Lines are ordered by aspect ratio and run in batches of six; the results keep the caller's
    /// line order.
    /// </summary>
    public IReadOnlyList<CtcDecodedText> RecognizeLines(IReadOnlyList<OcrImageBuffer> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        if (lines.Count == 0)
        {
            // An empty list returns at once without taking the lock, so it succeeds even after
            // Dispose.
            return [];
        }
        // Sorting by width/height ratio puts lines of similar shape together, which keeps each
        // batch's shared padded width close to its members' real widths.
        var batches = lines.Select((line, index) => (line, index, ratio: line.Width / (double)line.Height))
            .OrderBy(static item => item.ratio)
            .ToArray();
        var results = new CtcDecodedText[lines.Count];
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Example: 9 lines give (9 + 5) / 6 = 2 batches, holding 6 and 3 lines.
            foreach (var span in Enumerable.Range(0, (batches.Length + 5) / 6))
            {
                var start = span * 6;
                var count = Math.Min(6, batches.Length - start);
                var batch = batches.AsSpan(start, count).ToArray();
                // Every line in the batch is prepared with the batch's largest ratio, so all
                // tensors get the same maximumWidth and can be stacked; a largest ratio of 10
                // gives width 480.
                var maximumRatio = Math.Max(6.666666666666667, batch.Max(static item => item.ratio));
                var tensor = ImageTensor.Stack(batch.Select(item => RapidOcrLinePreprocessor.Prepare(item.line.Bgra, item.line.Width, item.line.Height, item.line.Stride, maximumRatio).Tensor).ToArray());
                _dynamicContract?.ValidateInput(tensor.Batch, tensor.Height, tensor.Width, "rapidocr-recognition");
                var denseTensor = new DenseTensor<float>(tensor.Data, tensor.Dimensions, reverseStride: false);
                var inputs = new[] { NamedOnnxValue.CreateFromTensor(_session.InputNames.Single(), denseTensor) };
                using var outputs = _session.Run(inputs);
                var outputTensor = outputs.Single().AsTensor<float>();
                var dimensions = outputTensor.Dimensions.ToArray();
                if (dimensions.Length != 3 || dimensions[0] != batch.Length || dimensions[2] != _characterMap.Count)
                {
                    throw new ModelPackageException($"RapidOCR 批量 CTC 输出维度与内嵌字符表不一致：[{string.Join(',', dimensions)}] / {_characterMap.Count}");
                }
                var decoded = CtcLabelDecoder.Decode(outputTensor.ToArray(), batch.Length, dimensions[1], _characterMap);
                for (int index = 0; index < batch.Length; index++)
                {
                    // Each decoded entry goes back to its original index, which undoes the ratio
                    // sort so results match the caller's order.
                    results[batch[index].index] = decoded[index];
                }
            }
        }
        return results;
    }

    public void Dispose()
    {
        // The flag is set under the lock, so repeated or concurrent Dispose calls release the
        // session only once.
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _session.Dispose();
        }
        GC.SuppressFinalize(this);
    }
}
