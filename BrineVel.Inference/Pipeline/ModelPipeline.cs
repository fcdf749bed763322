/*
 * Runs ONNX detection and classification models through OrtModelSession. The detector letterboxes
 * one BGRA frame to a tested input size, runs it and decodes boxes above a confidence threshold.
 * The classifier resizes images to 128 x 128 planar RGB, runs them in chunks and returns each
 * image's top five classes. The chunk size depends on the provider the session is actually using
 * and on the model's batch contract. Both adapters validate the artifact before creating a
 * session, and both own the session and dispose it.
 */
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Preprocessing;
using BrineVel.Inference.Runtime;

namespace BrineVel.Inference.Pipeline;

public sealed class OrtItemDetector : IItemDetector, IDisposable
{
    private readonly BrineVel.Inference.ModelPackages.VerifiedModelArtifact model;
    private readonly OrtModelSession session;
    private readonly int requestedSize;
    private readonly float confidence;

    /// <summary>
    /// Uses the built-in artifact id, so callers only choose provider, input size and threshold.
    /// </summary>
    public OrtItemDetector(BrineVel.Inference.ModelPackages.VerifiedModelPackage package,
        InferenceProvider provider, int requestedSize = 960, float confidenceThreshold = 0.05f)
        : this(package, "ui-detector-v2-onnx-dynamic", provider, requestedSize, confidenceThreshold)
    {
    }

    public OrtItemDetector(BrineVel.Inference.ModelPackages.VerifiedModelPackage package,
        string artifactId, InferenceProvider provider, int requestedSize = 960,
        float confidenceThreshold = 0.05f)
    {
        // The argument checks and model checks all come before the session is created, so a
        // rejected argument leaves nothing to dispose.
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactId);
        var publicModel = package.GetModel(artifactId);
        model = publicModel.AsProtectedRuntimeFile();
        if (model.Task != BrineVel.Inference.ModelPackages.ModelTask.Detect)
        {
            throw new ArgumentException("检测适配器只接受 detect 模型。", nameof(artifactId));
        }

        RuntimePreprocessContractValidator.ValidateModel(model);
        // Only input sizes listed as tested by the artifact are accepted, with no rounding to the
        // nearest size.
        if (!model.TestedInputSizes.Contains(requestedSize))
        {
            throw new ArgumentOutOfRangeException(nameof(requestedSize));
        }
        // Both ends are inclusive: 0 keeps every decoded box and 1 keeps only boxes scored exactly
        // 1.
        if (confidenceThreshold is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(confidenceThreshold));
        }

        this.requestedSize = requestedSize;
        this.confidence = confidenceThreshold;
        session = OrtModelSession.Create(publicModel, provider);
    }

    /// <summary>
    /// The frame is letterboxed to a square of requestedSize. The letterbox transform is passed to
    /// the decoder together with the class table and threshold, which filter and suppress the raw
    /// output.
    /// </summary>
    public IReadOnlyList<YoloDetection> Detect(ReadOnlyMemory<byte> bgra, int width, int height, int stride)
    {
        LetterboxedImageTensor tensor = BgraTensorPreprocessor.Letterbox(bgra, width, height, stride, requestedSize);
        TensorOutput output = session.Run(tensor.Tensor);
        return YoloDecoder.DecodeAndSuppress(output.Values, output.Dimensions, model.Classes, tensor.Transform, confidence);
    }

    public InferenceSessionStatus SessionStatus => session.Status;
    public void Dispose() => session.Dispose();
}

public sealed class OrtItemClassifier : IItemClassifier, IDisposable
{
    /// <summary>
    /// Chunk sizes returned by CompiledBatchSize: 41 by default, 8 on DirectML when the batch axis
    /// admits every size from 1 to 8, and 16 for the one artifact whose hash matches the constant
    /// below.
    /// </summary>
    internal const int OriginalBatchSize = 41;
    internal const int DirectMlEightBatchSize = 8;
    internal const int RepairedDirectMlBatchSize = 16;
    internal const string RepairedEightBatchSha256 = "497aca40f77cf024701321db35d4694cbea82ae374bffb5a5a1b43ba252cfbb8";

    private readonly BrineVel.Inference.ModelPackages.VerifiedModelArtifact model;
    private readonly OrtModelSession session;
    /// <summary>
    /// Input buffers are kept between calls: one for single-image chunks and one for larger chunks,
    /// both guarded by executionGate.
    /// </summary>
    private ImageTensor? reusableSingle;
    private ImageTensor? reusableBatch;
    private readonly object executionGate = new();
    private bool disposed;

    public OrtItemClassifier(BrineVel.Inference.ModelPackages.VerifiedModelPackage package,
        string artifactId, InferenceProvider provider)
        : this((package ?? throw new ArgumentNullException(nameof(package))).GetModel(artifactId), provider)
    {
    }

    public OrtItemClassifier(BrineVel.Inference.ModelPackages.VerifiedModelArtifact model,
        InferenceProvider provider)
    {
        ArgumentNullException.ThrowIfNull(model);
        this.model = model.AsProtectedRuntimeFile();
        if (this.model.Task != BrineVel.Inference.ModelPackages.ModelTask.Classify)
        {
            throw new ArgumentException("分类适配器只接受 classify 模型。", nameof(model));
        }

        RuntimePreprocessContractValidator.ValidateModel(this.model);
        session = OrtModelSession.Create(model, provider);
    }

    /// <summary>
    /// Classifies the images in chunks of the scheduling batch size and returns, per image, the
    /// best classes first. Each image is resized to the 128 x 128 input, RGB scaled to 0..1.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<ClassificationResult>> Classify(IReadOnlyList<BgraImage> images)
    {
        ArgumentNullException.ThrowIfNull(images);
        var results = new IReadOnlyList<ClassificationResult>[images.Count];
        // The whole run happens under the gate, so the buffers are never shared between calls and
        // Dispose cannot release the session mid-run.
        lock (executionGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            int batchSize = SchedulingBatchSize;
            // With 45 images and a chunk size of 41 there are two chunks, 41 and 4. The batch
            // buffer is rebuilt for the second chunk because its size changes. An empty list skips
            // the loop and returns an empty array.
            for (int start = 0; start < images.Count; start += batchSize)
            {
                int count = Math.Min(batchSize, images.Count - start);
                // A single image reuses its own buffer and a chunk the batch buffer; each is
                // replaced only when the chunk size changes.
                ref ImageTensor? buffer = ref (count == 1 ? ref reusableSingle : ref reusableBatch);
                if (buffer is null || buffer.Batch != count)
                    buffer = new ImageTensor(new float[count * 3 * InputSize * InputSize], count, 3, InputSize, InputSize);
                for (int index = 0; index < count; index++)
                    WritePlanes(images[start + index], buffer.Data, index);
                TensorOutput output = session.Run(buffer);
                int classes = model.Classes.Length;
                // The output is read as count rows of class scores, so any other length means the
                // model and class table disagree.
                if (output.Values.Length != count * classes)
                    throw new InvalidOperationException("分类输出数量与类别表不一致。");
                for (int index = 0; index < count; index++)
                    results[start + index] = Enumerable.Range(0, classes)
                        .Select(value => new ClassificationResult(model.Classes[value].Name, output.Values[index * classes + value]))
                        .OrderByDescending(static value => value.Confidence)
                        .Take(TopResults)
                        .ToArray();
            }
        }
        return results;
    }

    private const int InputSize = 128;
    private const int TopResults = 5;

    private static void WritePlanes(BgraImage image, float[] data, int index)
    {
        using var source = OpenCvSharp.Mat.FromPixelData(image.Height, image.Width, OpenCvSharp.MatType.CV_8UC4, image.Pixels, image.Stride);
        using var resized = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Resize(source, resized, new OpenCvSharp.Size(InputSize, InputSize), 0, 0, OpenCvSharp.InterpolationFlags.Area);
        var indexer = resized.GetUnsafeGenericIndexer<OpenCvSharp.Vec4b>();
        // The layout is NCHW: image 2 starts at 2 x 3 x 16384 = 98304, and each channel plane
        // holds 16384 floats.
        int plane = InputSize * InputSize, offset = index * 3 * plane;
        for (int y = 0; y < InputSize; y++)
            for (int x = 0; x < InputSize; x++)
            {
                var pixel = indexer[y, x];
                int at = offset + y * InputSize + x;
                // The BGRA channels are reordered, so plane 0 gets red, plane 1 green and plane 2
                // blue, and alpha is dropped.
                data[at] = pixel.Item2 / 255f;
                data[at + plane] = pixel.Item1 / 255f;
                data[at + 2 * plane] = pixel.Item0 / 255f;
            }
    }

    /// <summary>
    /// The next Classify call allocates the buffers again, so this only frees memory until the next
    /// run.
    /// </summary>
    public void ReleaseInputBuffers()
    {
        lock (executionGate)
        {
            reusableSingle = null;
            reusableBatch = null;
        }
    }

    /// <summary>
    /// The chunk size follows the provider the session reports as active, which can differ from the
    /// provider requested.
    /// </summary>
    internal int SchedulingBatchSize => CompiledBatchSize(model, session.Status.ActiveProvider);
    internal long CachedInputBytes
    {
        get
        {
            lock (executionGate)
            {
                // A full 41-image buffer is 41 x 3 x 128 x 128 = 2,015,232 floats, or 8,060,928
                // bytes. A single-image buffer is 196,608 bytes.
                return ((reusableSingle?.Data.Length ?? 0L) + (reusableBatch?.Data.Length ?? 0L)) * sizeof(float);
            }
        }
    }

    internal static int CompiledBatchSize(BrineVel.Inference.ModelPackages.VerifiedModelArtifact model,
        InferenceProvider provider)
    {
        if (RepairedEightBatchDirectMlModel(model, provider))
        {
            return RepairedDirectMlBatchSize;
        }

        if (provider != InferenceProvider.DirectML)
        {
            return OriginalBatchSize;
        }

        // On DirectML, 41 is chosen only when a "batch" axis exists and fails to admit all sizes 1
        // to 8. For example, Minimum 1 and Maximum 4 gives 41. If there is no contract or no batch
        // axis, the result is 8.
        return model.DynamicContract?.Axes.TryGetValue("batch", out var axis) == true
                && !((axis.Minimum is null or <= 1) && (axis.Maximum is null or >= DirectMlEightBatchSize)
                    && (axis.MultipleOf is null or <= 1)
                    && (axis.AllowedValues.IsEmpty || !Enumerable.Range(1, DirectMlEightBatchSize).Any(value => !axis.AllowedValues.Contains(value))))
            ? OriginalBatchSize : DirectMlEightBatchSize;
    }

    internal static bool RepairedEightBatchDirectMlModel(
        BrineVel.Inference.ModelPackages.VerifiedModelArtifact model,
        InferenceProvider provider)
    {
        // The result is true only on DirectML, for a case-insensitive hash match, with a dynamic
        // contract that accepts a batch of 16 at 128 x 128.
        if (provider != InferenceProvider.DirectML
            || !StringComparer.OrdinalIgnoreCase.Equals(model.Sha256, RepairedEightBatchSha256)
            || model.DynamicContract is null)
        {
            return false;
        }

        try
        {
            model.DynamicContract.ValidateInput(
                RepairedDirectMlBatchSize, InputSize, InputSize, model.ArtifactId);
            return true;
        }
        catch (BrineVel.Inference.ModelPackages.ModelPackageException)
        {
            return false;
        }
    }

    public InferenceSessionStatus SessionStatus => session.Status;
    public void Dispose()
    {
        // Repeated calls return early. Taking the lock means a running Classify finishes before
        // the session is released, and later calls throw ObjectDisposedException.
        lock (executionGate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            reusableSingle = null;
            reusableBatch = null;
            session.Dispose();
        }
    }
}
