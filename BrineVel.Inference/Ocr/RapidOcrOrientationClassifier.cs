/*
 * Decides whether a text-line image is upside down using an ONNX classifier, and returns the image
 * turned 180 degrees only when that verdict is confident. CreateTensor turns the BGRA buffer into
 * a fixed 1x3x48x192 tensor. ClassifyAndRotate runs the session and checks the output shape.
 * Interpret then picks the label and decides whether to rotate. The gate lock serializes inference
 * with Dispose.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace BrineVel.Inference.Ocr;

/// <summary>封装批准的 RapidOCR 行方向分类器，不执行分类模型下载。</summary>
public sealed class RapidOcrOrientationClassifier : IDisposable
{
    /// <summary>
    /// The "180" class must strictly exceed this to rotate: [0.05, 0.95] rotates, while [0.12,
    /// 0.88] is labelled "180" but the image is returned unchanged.
    /// </summary>
    public const float RotationThreshold = 0.9f;
    private readonly InferenceSession session;
    private readonly OnnxDynamicContract? dynamicContract;
    private readonly object gate = new();
    private bool disposed;
    public RapidOcrOrientationClassifier(VerifiedModelPackage package)
        : this(RapidOcrAssetSet.FromPackage(package))
    {
    }
    /// <summary>Takes the asset set a caller already read, so the package is not read again.</summary>
    internal RapidOcrOrientationClassifier(RapidOcrAssetSet assets)
    {
        var model = assets.OrientationModel;
        dynamicContract = model.DynamicContract;
        session = VerifiedFileReader.CreateOrtSession(model);
        // ClassifyAndRotate relies on Single() for input and output names, so other models are
        // rejected here, and the session is disposed first so it does not leak when the
        // constructor throws.
        if (session.InputMetadata.Count != 1 || session.OutputMetadata.Count != 1)
        {
            session.Dispose();
            throw new ModelPackageException("RapidOCR 方向分类模型输入输出数量不符合批准契约。");
        }
    }
    public (OcrImageBuffer Image, OcrOrientationResult Result) ClassifyAndRotate(OcrImageBuffer image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Preprocessing and contract validation run outside the lock, so only the session run
        // itself is serialized.
        var tensor = CreateTensor(image);
        dynamicContract?.ValidateInput(tensor.Batch, tensor.Height, tensor.Width, "rapidocr-orientation");
        lock (gate)
        {
            // Checking inside the lock ensures Dispose cannot release the session between this
            // check and Run.
            ObjectDisposedException.ThrowIf(disposed, this);
            var dense = new DenseTensor<float>(tensor.Data, tensor.Dimensions, reverseStride: false);
            var inputs = new[] { NamedOnnxValue.CreateFromTensor(session.InputNames.Single(), dense) };
            using var outputs = session.Run(inputs);
            var probabilityTensor = outputs.Single().AsTensor<float>();
            var dimensions = probabilityTensor.Dimensions.ToArray();
            var probabilities = probabilityTensor.ToArray();
            // Only a single-row, two-class output of finite values is accepted.
            if (dimensions.Length != 2 || dimensions[0] != 1 || dimensions[1] != 2 ||
                probabilities.Any(value => !float.IsFinite(value)))
                throw new ModelPackageException("RapidOCR 方向分类输出无效：[" + string.Join(',', dimensions) + "]");
            var result = Interpret(probabilities);
            return (result.Rotated180 ? OcrImageGeometry.Rotate180(image) : image, result);
        }
    }
    internal static OcrOrientationResult Interpret(IReadOnlyList<float> probabilities)
    {
        ArgumentNullException.ThrowIfNull(probabilities);
        if (probabilities.Count != 2 || probabilities.Any(value => !float.IsFinite(value)))
            throw new ArgumentException("RapidOCR 方向分类概率无效。", nameof(probabilities));
        // A tie picks index 0, so equal probabilities never cause a rotation.
        var index = probabilities[1] > probabilities[0] ? 1 : 0;
        var label = index == 0 ? "0" : "180";
        var rotated = index == 1 && probabilities[index] > RotationThreshold;
        return new OcrOrientationResult(label, probabilities[index], rotated);
    }
    /// <summary>按 PaddleOCR-RapidOCR 分类器契约预处理：BGR、0.5/0.5、右侧零填充。</summary>
    internal static ImageTensor CreateTensor(OcrImageBuffer image)
    {
        OcrImageGeometry.Validate(image.Bgra, image.Width, image.Height, image.Stride);
        const int height = 48, maximumWidth = 192;
        // Keeps the aspect ratio at height 48, capped at 192: a 100x40 image gives ceil(120) =
        // 120, while 400x40 gives 480 and is squeezed to 192.
        var resizedWidth = Math.Min(maximumWidth, (int)Math.Ceiling(height * image.Width / (double)image.Height));
        using var wrapped = Mat.FromPixelData(image.Height, image.Width, MatType.CV_8UC4, image.Bgra, image.Stride);
        using var bgr = new Mat();
        Cv2.CvtColor(wrapped, bgr, ColorConversionCodes.BGRA2BGR);
        using var resized = new Mat();
        Cv2.Resize(bgr, resized, new OpenCvSharp.Size(resizedWidth, height), 0, 0, InterpolationFlags.Linear);
        resized.GetArray(out Vec3b[] pixels);
        // Columns from resizedWidth to 191 stay 0, which is the right-side padding in normalized
        // space.
        var data = new float[3 * height * maximumWidth];
        var plane = height * maximumWidth;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < resizedWidth; x++)
            {
                var pixel = pixels[(y * resizedWidth) + x];
                var destination = (y * maximumWidth) + x;
                // Maps 0..255 to -1..1; the planes come out in B, G, R order because the Mat is
                // BGR.
                data[destination] = ((pixel.Item0 / 255f) - 0.5f) / 0.5f;
                data[plane + destination] = ((pixel.Item1 / 255f) - 0.5f) / 0.5f;
                data[(2 * plane) + destination] = ((pixel.Item2 / 255f) - 0.5f) / 0.5f;
            }
        return new ImageTensor(data, 1, 3, height, maximumWidth);
    }
    public void Dispose()
    {
        // Repeated calls return early, so the session is disposed only once.
        lock (gate) { if (disposed) return; disposed = true; session.Dispose(); }
        GC.SuppressFinalize(this);
    }
}
