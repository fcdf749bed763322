/*
 * Checks that a model package really runs on the chosen provider by opening a real session per
 * model, feeding it an all-zero tensor and checking that the output is finite and exactly the
 * expected shape. VerifyRuntime picks which models and the local OCR stage to probe based on
 * recognition options. VerifyCpu probes every model on CPU in ordinal ArtifactId order, then OCR.
 * The OCR probe only requires that each component runs on a blank image without throwing.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Ocr;
using BrineVel.Inference.Pipeline;
using BrineVel.Inference.Preprocessing;

namespace BrineVel.Inference.Runtime;

public static class WindowsModelPackageCompatibilityProbe
{
    public static void VerifyRuntime(
        WindowsRecognitionRuntimePackage runtime,
        InferenceProvider provider,
        FrameRecognitionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        options?.Validate();
        var bindings = runtime.Bindings;
        // The UI detector is probed only without the OpenCV card detector; classifiers use batch 2
        // to exercise a dynamic batch dimension.
        if (options?.UseOpenCvCardDetector != true)
            VerifyModelCompatibility(runtime.Package.GetModel(bindings.UiDetector.ModelArtifactId), provider, 1);
        if (options?.UseGeneralClassifierOnly != true)
            VerifyModelCompatibility(runtime.Package.GetModel(bindings.TargetClassifier.ModelArtifactId), provider, 2);
        VerifyModelCompatibility(runtime.Package.GetModel(bindings.GeneralClassifier.ModelArtifactId), provider, 2);
        // OCR is skipped only when the general classifier alone is used without stack-quantity
        // recognition.
        if (options?.UseGeneralClassifierOnly != true || options?.EnableStackQuantityRecognition == true)
            VerifyLocalOcrCompatibility(runtime.Package);
    }

    public static void VerifyCpu(VerifiedModelPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        foreach (var model in package.Models.Values.OrderBy(static model => model.ArtifactId, StringComparer.Ordinal))
            VerifyModelCompatibility(model, InferenceProvider.Cpu, 1);
        VerifyLocalOcrCompatibility(package);
    }

    internal static void VerifyModelCompatibility(VerifiedModelArtifact model, InferenceProvider provider, int batchSize)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (batchSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(batchSize));
        if (model.Task != ModelTask.Classify && model.TestedInputSizes.Length <= 0)
            throw new ModelPackageException("检测模型没有批准的 Windows 输入尺寸：" + model.ArtifactId);
        // Derived detector size: width 640 gives 640×17/30 = 362, rounded down to 352, which
        // satisfies the session's multiple-of-32 and height-not-above-width rules.
        var width = model.Task == ModelTask.Classify ? 128 : model.TestedInputSizes.Min();
        var height = model.Task == ModelTask.Classify
            ? 128
            : checked(width * 17) / 30;
        height -= height % 32;
        var input = new ImageTensor(new float[checked(batchSize * 3 * height * width)], batchSize, 3, height, width);
        // No device id is passed, so DirectML probes use device 0.
        using var session = OrtModelSession.Create(model, provider);
        var output = session.Run(input);
        if (output.Values.Length == 0 || output.Values.Any(static value => !float.IsFinite(value)))
            throw new ModelPackageException("运行时兼容探针输出为空或包含非有限数值：" + model.ArtifactId);
        if (model.Task == ModelTask.Classify)
        {
            // Exact shape required, e.g. batch 2 with ClassCount 5 must yield [2,5] and 10 values.
            if (output.Dimensions.Length != 2 || output.Dimensions[0] != batchSize || output.Dimensions[1] != model.ClassCount || output.Values.Length != checked(batchSize * model.ClassCount))
                throw new ModelPackageException($"分类模型动态 batch 输出必须严格为 [{batchSize},{model.ClassCount}]：{model.ArtifactId}");
        }
        else if (output.Dimensions.Length != 3 || output.Dimensions[0] != batchSize || output.Dimensions[1] != model.ClassCount + 4
            || output.Dimensions[2] <= 0 || output.Values.Length != checked(batchSize * (model.ClassCount + 4) * output.Dimensions[2]))
        {
            throw new ModelPackageException($"检测模型动态 batch 输出必须严格为 [{batchSize},{model.ClassCount + 4},anchors]：{model.ArtifactId}");
        }
    }

    private static void VerifyLocalOcrCompatibility(VerifiedModelPackage package)
    {
        using var engine = new RapidOcrEngine(package);
        // 32×32 buffer of 4 bytes per pixel; every fourth byte from index 3 is set to 255 and the
        // rest stay zero.
        var background = new byte[32 * 32 * 4];
        for (var index = 3; index < background.Length; index += 4)
            background[index] = 255;
        // Results are discarded; the probe fails only if a call throws.
        _ = engine.Recognize(background, 32, 32, 128);
        var line = new OcrImageBuffer(background, 32, 32, 128);
        using var classifier = new RapidOcrOrientationClassifier(package);
        _ = classifier.ClassifyAndRotate(line);
        using var recognizer = new RapidOcrLineRecognizer(package);
        recognizer.RecognizeLine(background, 32, 32, 128);
    }
}
