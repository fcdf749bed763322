/*
 * Wraps an ONNX Runtime inference session for one verified model. It can start on DirectML and
 * fall back to CPU, either at construction or on a later failed run. Create builds the session and
 * checks the model's declared input/output contract. Each Run checks the image tensor against the
 * model's rules, then runs under a lock that it shares with Dispose. When DirectML is active and
 * the artifact has in-memory bytes, a user-scoped protected copy of the model is kept so a CPU
 * session can be rebuilt without touching the file. A status snapshot is republished after every
 * run so it can be read without locking.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrineVel.Inference.Runtime;

/// <summary>
/// Flat output values in row-major order, with the tensor shape reported by the runtime.
/// </summary>
public sealed record TensorOutput(float[] Values, int[] Dimensions);
/// <summary>
/// Immutable snapshot; FallbackReason stays null unless a switch to CPU happened.
/// </summary>
public sealed record InferenceSessionStatus(InferenceProvider RequestedProvider, InferenceProvider ActiveProvider, string? FallbackReason, long RunCount);

public sealed class OrtModelSession : IDisposable
{
    /// <summary>
    /// Serialises Run and Dispose; session, activeProvider, fallbackReason, reloadBuffer and
    /// runCount change only while it is held.
    /// </summary>
    private readonly object gate = new();
    private readonly VerifiedModelArtifact model;
    private readonly int directMlDeviceId;
    private InferenceSession? session;
    /// <summary>
    /// Exists only when DirectML is active and the artifact has MemoryBytes; after a CPU fallback
    /// it is disposed and set to null.
    /// </summary>
    private ProtectedModelReloadBuffer? reloadBuffer;
    private InferenceProvider activeProvider;
    private string? fallbackReason;
    private long runCount;
    /// <summary>
    /// Replaced as a whole record and read with Volatile, so readers outside the lock see one
    /// consistent set of values.
    /// </summary>
    private InferenceSessionStatus status;
    private bool disposed;

    public InferenceProvider RequestedProvider { get; }

    private OrtModelSession(VerifiedModelArtifact model, InferenceProvider requestedProvider, int directMlDeviceId)
    {
        this.model = model.Clone();
        RequestedProvider = requestedProvider;
        this.directMlDeviceId = directMlDeviceId;
        // Only exception types matched by IsDirectMlStartupFailure trigger the CPU attempt; any
        // other DirectML error propagates unchanged.
        if (requestedProvider == InferenceProvider.DirectML)
        {
            try
            {
                session = CreateSession(model, InferenceProvider.DirectML, directMlDeviceId);
                activeProvider = InferenceProvider.DirectML;
            }
            catch (Exception ex) when (IsDirectMlStartupFailure(ex))
            {
                fallbackReason = ex.ToString();
                try
                {
                    session = CreateSession(model, InferenceProvider.Cpu, directMlDeviceId);
                    activeProvider = InferenceProvider.Cpu;
                }
                catch (Exception cpuFailure)
                {
                    // Both failures are kept as inner exceptions so neither cause is lost.
                    throw new AggregateException("DirectML 初始化失败，CPU 回退也失败。", ex, cpuFailure);
                }
            }
        }
        else
        {
            session = CreateSession(model, InferenceProvider.Cpu, directMlDeviceId);
            activeProvider = InferenceProvider.Cpu;
        }
        status = new(RequestedProvider, activeProvider, fallbackReason, runCount);
        if (activeProvider == InferenceProvider.DirectML && model.MemoryBytes is not null)
        {
            try
            {
                reloadBuffer = new(model);
            }
            catch
            {
                // A throwing constructor returns no object to dispose, so the native session is
                // released here before rethrowing.
                session?.Dispose();
                session = null;
                throw;
            }
        }
    }

    public static OrtModelSession Create(VerifiedModelArtifact model, InferenceProvider requestedProvider = InferenceProvider.Cpu, int directMlDeviceId = 0)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (directMlDeviceId < 0)
            throw new ArgumentOutOfRangeException(nameof(directMlDeviceId));
        return new(model, requestedProvider, directMlDeviceId);
    }

    public InferenceSessionStatus Status => Volatile.Read(ref status);

    /// <summary>
    /// Delegates to the internal overload with Infer as the execution step; the overload lets
    /// another step run under the same validation, locking and fallback.
    /// </summary>
    public TensorOutput Run(ImageTensor input) => Run(input, static (session, value) => Infer(session, value));

    internal TensorOutput Run(ImageTensor input, Func<InferenceSession, ImageTensor, TensorOutput> execute)
    {
        ArgumentNullException.ThrowIfNull(execute);
        ArgumentNullException.ThrowIfNull(input);
        // Shape must be N×3×H×W with matching data length, e.g. 2×3×128×128 needs 98,304 floats;
        // checked turns an overflowing product into OverflowException.
        if (input.Batch <= 0 || input.Channels != 3 || input.Height <= 0 || input.Width <= 0
            || input.Data.Length != checked(input.Batch * input.Channels * input.Height * input.Width))
        {
            throw new ArgumentException("输入张量维度无效。", nameof(input));
        }
        // Model-specific checks run before the lock, so invalid input never blocks other callers.
        ValidateInputForModel(input, model);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            try
            {
                // session is non-null here because the constructor throws when no session was
                // created, and Dispose sets disposed before clearing it.
                var result = execute(session!, input);
                // Counts only successful runs.
                runCount++;
                return result;
            }
            catch (Exception ex) when (activeProvider == InferenceProvider.DirectML && IsDirectMlStartupFailure(ex))
            {
                // Builds the CPU session and runs the same input on it before swapping, so if the
                // CPU attempt fails the DirectML session stays active and untouched.
                InferenceSession? cpu = null;
                try
                {
                    cpu = CreateSession(model, InferenceProvider.Cpu, directMlDeviceId, reloadBuffer);
                    var result = execute(cpu, input);
                    var previous = session;
                    session = cpu;
                    // Cleared so the catch below cannot dispose the session that is now active.
                    cpu = null;
                    fallbackReason = ex.ToString();
                    activeProvider = InferenceProvider.Cpu;
                    reloadBuffer?.Dispose();
                    reloadBuffer = null;
                    // The old DirectML session is released only after the new state is fully in
                    // place.
                    previous!.Dispose();
                    runCount++;
                    return result;
                }
                catch (Exception cpuFailure)
                {
                    cpu?.Dispose();
                    throw new AggregateException("DirectML 推理失败，CPU 回退也失败。", ex, cpuFailure);
                }
            }
            finally
            {
                // Runs on success, fallback and failure alike, so Status reflects any provider
                // switch and the latest count.
                Volatile.Write(ref status, new(RequestedProvider, activeProvider, fallbackReason, runCount));
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeated calls return here, making Dispose idempotent.
            if (disposed)
                return;
            disposed = true;
            try
            {
                session?.Dispose();
            }
            finally
            {
                // Runs even if disposing the session throws, so the reload buffer is always
                // released.
                session = null;
                reloadBuffer?.Dispose();
                reloadBuffer = null;
            }
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Reads model bytes from the reload buffer when given, otherwise from the verified file; a
    /// session that fails contract validation is disposed; the byte array is zeroed in every case.
    /// </summary>
    private static InferenceSession CreateSession(VerifiedModelArtifact model, InferenceProvider provider, int directMlDeviceId, ProtectedModelReloadBuffer? reloadBuffer = null)
    {
        InferenceSession? created = null;
        byte[] bytes = reloadBuffer is null ? VerifiedFileReader.Read(model) : reloadBuffer.Read(model);
        try
        {
            created = CreateSession(bytes, provider, directMlDeviceId);
            ValidateContract(created, model);
            return created;
        }
        catch
        {
            created?.Dispose();
            throw;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    private static InferenceSession CreateSession(byte[] bytes, InferenceProvider provider, int directMlDeviceId)
    {
        // The options are disposed once the session is built.
        using var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING };
        OrtThreadingPolicy.Apply(options, provider);
        if (provider == InferenceProvider.DirectML)
        {
            // DirectML-only settings: the memory pattern is disabled and sequential execution is
            // set again after the threading policy.
            options.EnableMemoryPattern = false;
            options.ExecutionMode = Microsoft.ML.OnnxRuntime.ExecutionMode.ORT_SEQUENTIAL;
            options.AppendExecutionProvider_DML(directMlDeviceId);
        }
        return new InferenceSession(bytes, options);
    }

    private static TensorOutput Infer(InferenceSession session, ImageTensor input)
    {
        // Single is safe because ValidateContract required exactly one input and one output.
        var inputName = session.InputNames.Single();
        // Wraps input.Data directly with its dimensions; false keeps the default row-major
        // strides.
        var tensor = new DenseTensor<float>(input.Data, input.Dimensions, false);
        using var results = session.Run([NamedOnnxValue.CreateFromTensor(inputName, tensor)]);
        var output = results.Single().AsTensor<float>();
        // Copies the result out, because the runtime values are disposed with results.
        return new(output.ToArray(), [.. output.Dimensions]);
    }

    private static void ValidateContract(InferenceSession session, VerifiedModelArtifact model)
    {
        // Dimensions ≤ 0 are symbolic and skipped; for example, a detector with ClassCount 10 must
        // report 14 in dimension 1 unless that dimension is dynamic.
        if (session.InputMetadata.Count != 1 || session.OutputMetadata.Count != 1)
            throw new ModelPackageException("模型必须各有一个输入和输出：" + model.ArtifactId);
        var input = session.InputMetadata.Single().Value;
        if (input.ElementType != typeof(float) || input.Dimensions.Length != 4)
            throw new ModelPackageException("模型输入必须是 float32 NCHW：" + model.ArtifactId);
        var output = session.OutputMetadata.Single().Value;
        if (output.ElementType != typeof(float))
            throw new ModelPackageException("模型输出必须是 float32：" + model.ArtifactId);
        if (model.Task == ModelTask.Classify)
        {
            if (output.Dimensions.Length != 2 || ((output.Dimensions[1] > 0) && output.Dimensions[1] != model.ClassCount))
                throw new ModelPackageException("分类模型输出类别数不匹配：" + model.ArtifactId);
        }
        else if (output.Dimensions.Length != 3 || ((output.Dimensions[1] > 0) && output.Dimensions[1] != model.ClassCount + 4))
            throw new ModelPackageException("检测模型输出特征数不匹配：" + model.ArtifactId);
        var contract = model.TensorContract;
        if (contract is not null)
            ValidateTensorContract(session, contract, model.ArtifactId);
    }

    /// <summary>
    /// Names must match the contract before element types and per-dimension sizes are compared.
    /// </summary>
    internal static void ValidateTensorContract(InferenceSession session, OnnxTensorContract contract, string artifactId)
    {
        if (session.InputMetadata.Count != 1 || session.OutputMetadata.Count != 1
            || !session.InputMetadata.TryGetValue(contract.Input.Name, out var input)
            || !session.OutputMetadata.TryGetValue(contract.Output.Name, out var output))
        {
            throw new ModelPackageException("ONNX 输入/输出名称不符合 runtime-map：" + artifactId);
        }
        ValidateEndpoint(input, contract.Input, artifactId, "输入");
        ValidateEndpoint(output, contract.Output, artifactId, "输出");
    }

    private static void ValidateEndpoint(NodeMetadata metadata, OnnxTensorEndpoint contract, string artifactId, string direction)
    {
        if (metadata.ElementType != contract.ElementType || metadata.Dimensions.Length != contract.Dimensions.Length)
            throw new ModelPackageException($"ONNX {direction}类型或秩不符合 runtime-map：" + artifactId);
        for (var index = 0; index < metadata.Dimensions.Length; index++)
        {
            var actual = metadata.Dimensions[index];
            var declared = contract.Dimensions[index];
            // A symbolic model dimension passes any declaration, but a fixed one must equal
            // FixedValue; a declared Symbol (null FixedValue) therefore rejects a fixed size.
            if (actual > 0 && actual != declared.FixedValue)
                throw new ModelPackageException($"ONNX {direction}第 {index} 维不符合 runtime-map：{artifactId}，期望 {declared.FixedValue?.ToString() ?? declared.Symbol}，实际 {actual}");
        }
    }

    private static void ValidateInputForModel(ImageTensor input, VerifiedModelArtifact model)
    {
        // A dynamic contract, when present, checks first, and the fixed task rules below still
        // apply afterwards.
        model.DynamicContract?.ValidateInput(input.Batch, input.Height, input.Width, model.ArtifactId);
        if (model.Task == ModelTask.Classify)
        {
            if (input.Batch > 41)
                throw new ArgumentException($"分类模型单次调用 batch 不得超过 41：{model.ArtifactId}", nameof(input));
            if (input.Width != 128 || input.Height != 128)
                throw new ArgumentException("分类模型只接受批准的 128×128 输入：" + model.ArtifactId, nameof(input));
        }
        else if (input.Batch != 1 || !model.TestedInputSizes.Contains(input.Width) || input.Height > input.Width
            || input.Height <= 0 || input.Height % 32 != 0 || input.Width % 32 != 0)
        {
            throw new ArgumentException("检测模型只接受批准宽度 [" + string.Join(",", model.TestedInputSizes) + "] 且高宽为 32 倍数的 auto-letterbox 输入：" + model.ArtifactId, nameof(input));
        }
    }

    /// <summary>
    /// Exceptions treated as provider or native-load failures that justify retrying on CPU.
    /// </summary>
    private static bool IsDirectMlStartupFailure(Exception exception) =>
        exception is OnnxRuntimeException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or TypeInitializationException;
}

/// <summary>
/// Sequential execution with non-spinning threads; intra-op uses 1 thread for DirectML, otherwise
/// at most 2, e.g. 2 on an 8-core machine.
/// </summary>
internal static class OrtThreadingPolicy
{
    public static void Apply(SessionOptions options, InferenceProvider provider = InferenceProvider.Cpu)
    {
        options.ExecutionMode = Microsoft.ML.OnnxRuntime.ExecutionMode.ORT_SEQUENTIAL;
        options.IntraOpNumThreads = provider == InferenceProvider.DirectML ? 1 : Math.Min(2, Environment.ProcessorCount);
        options.InterOpNumThreads = 1;
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
    }
}

/// <summary>
/// Holds model bytes encrypted with DPAPI under the current user scope, so only that user's process
/// can read them back.
/// </summary>
internal sealed class ProtectedModelReloadBuffer : IDisposable
{
    private byte[]? protectedBytes;

    internal ProtectedModelReloadBuffer(VerifiedModelArtifact model)
    {
        var raw = VerifiedFileReader.Read(model);
        // The plaintext copy is zeroed whether or not protection succeeds.
        try { protectedBytes = System.Security.Cryptography.ProtectedData.Protect(raw, null, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw); }
    }

    internal byte[] Read(VerifiedModelArtifact model)
    {
        ObjectDisposedException.ThrowIf(protectedBytes is null, this);
        var raw = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try
        {
            // Decrypted bytes are checked against size and SHA-256 again; the caller receives
            // ownership and must zero them, as CreateSession does.
            VerifiedFileReader.VerifyHash(raw, model.SizeBytes, model.Sha256, model.ArtifactId);
            return raw;
        }
        catch
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
            throw;
        }
    }

    public void Dispose()
    {
        // Zeroes the ciphertext and clears the field; later Read calls throw
        // ObjectDisposedException.
        var buffer = protectedBytes;
        if (buffer is null)
            return;
        protectedBytes = null;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
    }
}
