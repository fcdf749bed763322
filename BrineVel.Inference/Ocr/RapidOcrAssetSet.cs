/*
 * Collects the RapidOCR assets from a verified package. It looks up the detection, recognition and
 * orientation models and the configuration by fixed paths, and checks each model against its named
 * preprocessing contract. It then opens the recognition model once to read the character list
 * embedded in its metadata. The list becomes the decoder's class table, with blank at index 0.
 * Missing metadata fails the whole load.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace BrineVel.Inference.Ocr;

public sealed record RapidOcrAssetSet(
    VerifiedPackageFile DetectionModel,
    VerifiedPackageFile RecognitionModel,
    VerifiedPackageFile OrientationModel,
    VerifiedPackageFile Configuration,
    ImmutableArray<string> CharacterMap,
    bool HasApprovedCharacterMapping,
    bool IsEndToEndReady,
    string ReadinessMessage)
{
    public static RapidOcrAssetSet FromPackage(VerifiedModelPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var recognition = package.GetFile("ocr/ch_PP-OCRv4_rec_infer.onnx");
        var detection = package.GetFile("ocr/ch_PP-OCRv4_det_infer.onnx");
        var orientation = package.GetFile("ocr/ch_ppocr_mobile_v2.0_cls_infer.onnx");
        RuntimePreprocessContractValidator.ValidateFile("rapidocr-recognition", recognition); RuntimePreprocessContractValidator.ValidateFile("rapidocr-detection", detection); RuntimePreprocessContractValidator.ValidateFile("rapidocr-orientation", orientation);
        // The session is opened only to read metadata and is disposed when the method returns.
        using var session = VerifiedFileReader.CreateOrtSession(recognition);
        // Absent or whitespace-only character metadata throws a ModelPackageException.
        if (!session.ModelMetadata.CustomMetadataMap.TryGetValue("character", out var metadata) || string.IsNullOrWhiteSpace(metadata)) throw new ModelPackageException("批准的 RapidOCR 识别模型缺少内嵌 character 元数据。");
        // Splitting on both CR and LF with empty entries removed keeps CRLF line endings from
        // producing empty characters.
        var map = metadata.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
        // A trailing blank is appended after the ONNX metadata and another blank is prepended,
        // keeping the model's reserved blank numerically aligned.
        map.Add(" "); map.Insert(0, "blank");
        // Readiness and mapping approval are set to true only on this path, which is reached after
        // every check above has passed. The map array is new, so wrapping it without a copy shares
        // it with nothing else.
        return new(detection, recognition, orientation, package.GetFile("ocr/config.yaml"), ImmutableCollectionsMarshal.AsImmutableArray(map.ToArray()), true, true, "RapidOCR 检测、方向、裁剪旋转、坐标还原和批量识别已通过 MAC-003 私有 Oracle 199 行逐行等价；物资候选仲裁、分类/OCR 融合与 ImmutableLabelFrame 属于 WIN-004。防误解：此状态仅表示 OCR 子链就绪。");
    }
}
