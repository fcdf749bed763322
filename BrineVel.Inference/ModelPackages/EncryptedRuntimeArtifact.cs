namespace BrineVel.Inference.ModelPackages;

/// <summary>解密后的 runtime 条目。</summary>
/// <param name="PlaintextSizeBytes">解密后文件长度。</param>
/// <param name="PlaintextSha256">解密后 SHA-256。</param>
/// <param name="Plaintext">解密后字节。</param>
/// <param name="ArtifactId">清单中的条目 ID。</param>
/// <param name="Role">条目角色。</param>
public sealed record EncryptedRuntimeArtifact(
    string ArtifactId,
    string Role,
    long PlaintextSizeBytes,
    string PlaintextSha256,
    ReadOnlyMemory<byte> Plaintext);
