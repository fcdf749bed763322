/*
 * Holds the results of a verified model package: per-model artifacts and per-file entries with
 * hashes, sizes, tensor and preprocess contracts, and optional runtime axis limits. Each artifact
 * or file either names a path on disk or holds a byte array in memory. A package built by the
 * memory constructor gets a fixed pseudo root path and zeroes those arrays when disposed. Callers
 * look entries up through GetModel and GetFile, which throw KeyNotFoundException on a miss, and
 * can check batch, height and width against a dynamic contract before running a model.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

using BrineVel.Recognition;

namespace BrineVel.Inference.ModelPackages;

public sealed record OnnxTensorEndpoint(
    string Name,
    Type ElementType,
    ImmutableArray<OnnxTensorDimension> Dimensions);

public sealed record OnnxTensorContract(
    OnnxTensorEndpoint Input,
    OnnxTensorEndpoint Output);

/// <summary>
/// ValidateAxis reads only Minimum, Maximum, AllowedValues and MultipleOf; a null limit or an empty
/// AllowedValues imposes no restriction.
/// </summary>
public sealed record OnnxRuntimeAxisContract(
    string Axis,
    string GraphMode,
    string RuntimeMode,
    int? Minimum,
    int? Maximum,
    ImmutableArray<int> AllowedValues,
    int? MultipleOf);

public sealed class OnnxDynamicContract
{
    /// <summary>
    /// Keeps the dictionary as given, so the lookups for "batch", "height" and "width" use that
    /// dictionary's key comparer.
    /// </summary>
    internal OnnxDynamicContract(
        ImmutableDictionary<string, OnnxRuntimeAxisContract> axes)
    {
        Axes = axes;
    }

    public ImmutableDictionary<string, OnnxRuntimeAxisContract> Axes { get; }

    /// <summary>
    /// Axes are checked in the order batch, height, width, so when several are out of range the
    /// exception names the first one that fails.
    /// </summary>
    public void ValidateInput(int batch, int height, int width, string description)
    {
        ValidateAxis("batch", batch, description);
        ValidateAxis("height", height, description);
        ValidateAxis("width", width, description);
    }

    private void ValidateAxis(string axis, int value, string description)
    {
        // An axis with no entry has no constraint at all, so even zero or negative values pass
        // unchecked.
        if (!Axes.TryGetValue(axis, out OnnxRuntimeAxisContract? contract))
        {
            return;
        }

        // Any single failing rule rejects the value. Example with Minimum 32, Maximum 1024,
        // MultipleOf 32: 640 passes, 650 fails the multiple check, 2048 fails the maximum, and 0
        // fails before any limit is read.
        if (value <= 0
            || contract.Minimum is { } minimum && value < minimum
            || contract.Maximum is { } maximum && value > maximum
            || !contract.AllowedValues.IsEmpty && !contract.AllowedValues.Contains(value)
            || contract.MultipleOf is { } multipleOf && value % multipleOf != 0)
        {
            throw new ModelPackageException(
                $"运行输入不符合 runtime-map 动态范围：{description}/{axis}={value}");
        }
    }
}

/// <summary>
/// A file-backed artifact carries FilePath and the given size; a memory-backed one has an empty
/// FilePath and SizeBytes equal to its array's length.
/// </summary>
public sealed class VerifiedModelArtifact
{
    /// <summary>
    /// Set only by the memory constructor; null means the artifact is file-backed.
    /// </summary>
    private readonly byte[]? _memoryBytes;

    internal VerifiedModelArtifact(
        string artifactId,
        ModelTask task,
        string filePath,
        long sizeBytes,
        string sha256,
        string sourceModelSha256,
        int classCount,
        ImmutableArray<ModelClass> classes,
        string inputContract,
        string outputContract,
        ImmutableArray<int> testedInputSizes,
        OnnxTensorContract? tensorContract = null,
        string? preprocessContract = null,
        ImmutableArray<string> preprocessSteps = default,
        OnnxDynamicContract? dynamicContract = null)
    {
        ArtifactId = artifactId;
        Task = task;
        FilePath = filePath;
        SizeBytes = sizeBytes;
        Sha256 = sha256;
        SourceModelSha256 = sourceModelSha256;
        ClassCount = classCount;
        Classes = classes;
        InputContract = inputContract;
        OutputContract = outputContract;
        TestedInputSizes = testedInputSizes;
        TensorContract = tensorContract;
        PreprocessContract = preprocessContract;
        // Normalizing a default ImmutableArray to empty lets callers enumerate PreprocessSteps
        // without checking IsDefault, which would otherwise throw on most access.
        PreprocessSteps = preprocessSteps.IsDefault ? [] : preprocessSteps;
        DynamicContract = dynamicContract;
    }

    /// <summary>
    /// Chains to the path constructor with an empty path and the buffer length, then keeps the same
    /// array reference, so zeroing that array through the package also clears this artifact's
    /// bytes.
    /// </summary>
    internal VerifiedModelArtifact(
        string artifactId,
        ModelTask task,
        byte[] memoryBytes,
        string sha256,
        string sourceModelSha256,
        int classCount,
        ImmutableArray<ModelClass> classes,
        string inputContract,
        string outputContract,
        ImmutableArray<int> testedInputSizes,
        OnnxTensorContract? tensorContract = null,
        string? preprocessContract = null,
        ImmutableArray<string> preprocessSteps = default,
        OnnxDynamicContract? dynamicContract = null)
        : this(artifactId, task, string.Empty, memoryBytes.Length, sha256,
            sourceModelSha256, classCount, classes, inputContract, outputContract,
            testedInputSizes, tensorContract, preprocessContract, preprocessSteps,
            dynamicContract)
    {
        _memoryBytes = memoryBytes;
    }

    public string ArtifactId { get; }

    public ModelTask Task { get; }

    public string FilePath { get; }

    public long SizeBytes { get; }

    public string Sha256 { get; }

    public string SourceModelSha256 { get; }

    public int ClassCount { get; }

    public ImmutableArray<ModelClass> Classes { get; }

    public string InputContract { get; }

    public string OutputContract { get; }

    public ImmutableArray<int> TestedInputSizes { get; }

    public OnnxTensorContract? TensorContract { get; }

    public string? PreprocessContract { get; }

    public ImmutableArray<string> PreprocessSteps { get; }

    public OnnxDynamicContract? DynamicContract { get; }

    /// <summary>
    /// Returns the stored array itself, the one the owning package's Dispose zeroes.
    /// </summary>
    internal byte[]? MemoryBytes => _memoryBytes;

    /// <summary>
    /// Returns a copy with the same metadata and the same in-memory bytes, so disposing the package
    /// still clears them.
    /// </summary>
    internal VerifiedModelArtifact Clone() =>
        _memoryBytes is null
            ? new VerifiedModelArtifact(
                ArtifactId, Task, FilePath, SizeBytes, Sha256, SourceModelSha256,
                ClassCount, Classes, InputContract, OutputContract, TestedInputSizes,
                TensorContract, PreprocessContract, PreprocessSteps, DynamicContract)
            : new VerifiedModelArtifact(
                ArtifactId, Task, _memoryBytes, Sha256, SourceModelSha256,
                ClassCount, Classes, InputContract, OutputContract, TestedInputSizes,
                TensorContract, PreprocessContract, PreprocessSteps, DynamicContract);

    /// <summary>
    /// A file-backed artifact is returned as is; otherwise the copy keeps all metadata, FilePath
    /// and SizeBytes but holds no reference to the in-memory buffer.
    /// </summary>
    internal VerifiedModelArtifact AsProtectedRuntimeFile() =>
        _memoryBytes is null ? this : new VerifiedModelArtifact(
            ArtifactId, Task, FilePath, SizeBytes, Sha256, SourceModelSha256,
            ClassCount, Classes, InputContract, OutputContract, TestedInputSizes,
            TensorContract, PreprocessContract, PreprocessSteps, DynamicContract);
}

/// <summary>
/// Follows the same split as model artifacts: a full path on disk, or an empty FullPath plus an
/// in-memory array whose length becomes SizeBytes.
/// </summary>
public sealed class VerifiedPackageFile
{
    private readonly byte[]? _memoryBytes;

    internal VerifiedPackageFile(
        string relativePath,
        string fullPath,
        long sizeBytes,
        string sha256,
        OnnxTensorContract? tensorContract = null,
        string? preprocessContract = null,
        ImmutableArray<string> preprocessSteps = default,
        OnnxDynamicContract? dynamicContract = null)
    {
        RelativePath = relativePath;
        FullPath = fullPath;
        SizeBytes = sizeBytes;
        Sha256 = sha256;
        TensorContract = tensorContract;
        PreprocessContract = preprocessContract;
        // Same normalization as for artifacts, so PreprocessSteps is never a default array.
        PreprocessSteps = preprocessSteps.IsDefault ? [] : preprocessSteps;
        DynamicContract = dynamicContract;
    }

    internal VerifiedPackageFile(
        string relativePath,
        byte[] memoryBytes,
        string sha256,
        OnnxTensorContract? tensorContract = null,
        string? preprocessContract = null,
        ImmutableArray<string> preprocessSteps = default,
        OnnxDynamicContract? dynamicContract = null)
        : this(relativePath, string.Empty, memoryBytes.Length, sha256, tensorContract,
            preprocessContract, preprocessSteps, dynamicContract)
    {
        // Keeps the caller's array reference, which the package's Dispose later zeroes.
        _memoryBytes = memoryBytes;
    }

    public string RelativePath { get; }

    public string FullPath { get; }

    public long SizeBytes { get; }

    public string Sha256 { get; }

    public OnnxTensorContract? TensorContract { get; }

    public string? PreprocessContract { get; }

    public ImmutableArray<string> PreprocessSteps { get; }

    public OnnxDynamicContract? DynamicContract { get; }

    internal byte[]? MemoryBytes => _memoryBytes;
}

public sealed class VerifiedModelPackage : IDisposable
{
    /// <summary>
    /// True only for packages built by the memory constructor; Dispose zeroes buffers only when it
    /// is set, so a path-based package leaves any buffers untouched.
    /// </summary>
    private readonly bool _isMemoryProtected;
    private bool _isDisposed;

    internal VerifiedModelPackage(
        string packageId,
        string rootPath,
        string payloadManifestSha256,
        ImmutableDictionary<string, VerifiedModelArtifact> models,
        ImmutableDictionary<string, VerifiedPackageFile> files)
    {
        PackageId = packageId;
        RootPath = rootPath;
        PayloadManifestSha256 = payloadManifestSha256;
        Models = models;
        Files = files;
    }

    /// <summary>
    /// No directory backs this package, so RootPath gets a fixed pseudo path instead.
    /// </summary>
    internal VerifiedModelPackage(
        string packageId,
        string payloadManifestSha256,
        ImmutableDictionary<string, VerifiedModelArtifact> models,
        ImmutableDictionary<string, VerifiedPackageFile> files)
        : this(packageId, "memory://verified-encrypted-package",
            payloadManifestSha256, models, files)
    {
        _isMemoryProtected = true;
    }

    public string PackageId { get; }

    public string RootPath { get; }

    public string PayloadManifestSha256 { get; }

    public ImmutableDictionary<string, VerifiedModelArtifact> Models { get; }

    public ImmutableDictionary<string, VerifiedPackageFile> Files { get; }

    public VerifiedModelArtifact GetModel(string artifactId)
    {
        // Looks up the exact key with no path normalization, unlike GetFile.
        return Models.TryGetValue(artifactId, out VerifiedModelArtifact? artifact)
            ? artifact
            : throw new KeyNotFoundException("模型包中不存在模型：" + artifactId);
    }

    public VerifiedPackageFile GetFile(string relativePath)
    {
        // Backslashes become forward slashes before lookup, so "a\b.onnx" and "a/b.onnx" find the
        // same entry; Files keys must therefore use forward slashes. The error message reports the
        // caller's original path.
        return Files.TryGetValue(relativePath.Replace('\\', '/'), out VerifiedPackageFile? file)
            ? file
            : throw new KeyNotFoundException("模型包中不存在已验证文件：" + relativePath);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so buffers are zeroed at most once per package.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        if (_isMemoryProtected)
        {
            // 多个模型可共享同一内存视图；按引用去重后清零，避免敏感字节残留。
            HashSet<byte[]> clearedBuffers = new(ReferenceEqualityComparer.Instance);
            // Gathers buffers from models and files together, and OfType drops the nulls of
            // file-backed entries, so an array shared between a model and a file is still seen
            // only once by the set.
            foreach (byte[] buffer in Models.Values.Select(static artifact => artifact.MemoryBytes)
                .Concat(Files.Values.Select(static file => file.MemoryBytes))
                .OfType<byte[]>())
            {
                if (clearedBuffers.Add(buffer))
                {
                    CryptographicOperations.ZeroMemory(buffer);
                }
            }
        }
        GC.SuppressFinalize(this);
    }
}
