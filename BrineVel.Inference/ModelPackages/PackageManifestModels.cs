/*
 * Declares the JSON shapes of a package's approval manifest, payload manifest and per-model class
 * map. System.Text.Json reads them through the snake_case name on each property. Strings and
 * arrays default to empty and numbers to zero, so an absent field reads as empty instead of null;
 * only the optional model fields of a payload file stay nullable.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Inference.ModelPackages;

/// <summary>批准清单（approval.json）：绑定包内清单 SHA-256 与批准的模型。</summary>
public sealed class ApprovalManifest
{
    /// <summary>
    /// Integers and strings that are absent from the JSON keep their defaults, so a zero schema
    /// version or an empty status cannot be told apart from a missing one.
    /// </summary>
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; init; }
    [JsonPropertyName("package_id")] public string PackageId { get; init; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
    [JsonPropertyName("scope")] public string Scope { get; init; } = string.Empty;
    [JsonPropertyName("models")] public ApprovalModel[] Models { get; init; } = [];
    [JsonPropertyName("equivalence_evidence")] public ApprovalEquivalenceEvidence EquivalenceEvidence { get; init; } = new();
}

public sealed class ApprovalEquivalenceEvidence
{
    [JsonPropertyName("payload_manifest_sha256")] public string PayloadManifestSha256 { get; init; } = string.Empty;
}

public sealed class ApprovalModel
{
    [JsonPropertyName("artifact_id")] public string ArtifactId { get; init; } = string.Empty;
    [JsonPropertyName("task")] public string Task { get; init; } = string.Empty;
    [JsonPropertyName("relative_path")] public string RelativePath { get; init; } = string.Empty;
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; init; }
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = string.Empty;
    [JsonPropertyName("source_model_sha256")] public string SourceModelSha256 { get; init; } = string.Empty;
    [JsonPropertyName("class_count")] public int ClassCount { get; init; }
}

/// <summary>包内清单（package-manifest.json）：包中每个文件的路径、大小与 SHA-256。</summary>
public sealed class PayloadManifest
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; init; }
    [JsonPropertyName("package_id")] public string PackageId { get; init; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
    [JsonPropertyName("files")] public PayloadFile[] Files { get; init; } = [];
}

/// <summary>Model entries also carry the model fields; other files leave them empty.</summary>
public sealed class PayloadFile
{
    [JsonPropertyName("path")] public string Path { get; init; } = string.Empty;
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; init; }
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = string.Empty;
    /// <summary>
    /// On entries that are not models, these fields stay null, ClassCount reads 0 and
    /// SupportedTestedSizes reads as an empty array.
    /// </summary>
    [JsonPropertyName("artifact_id")] public string? ArtifactId { get; init; }
    [JsonPropertyName("task")] public string? Task { get; init; }
    [JsonPropertyName("class_count")] public int ClassCount { get; init; }
    [JsonPropertyName("source_model_sha256")] public string? SourceModelSha256 { get; init; }
    [JsonPropertyName("input")] public string? Input { get; init; }
    [JsonPropertyName("output")] public string? Output { get; init; }
    [JsonPropertyName("supported_tested_sizes")] public int[] SupportedTestedSizes { get; init; } = [];
}

/// <summary>类别表（labels/&lt;id&gt;.json）。</summary>
public sealed class ClassMap
{
    /// <summary>
    /// ReadClasses in the runtime loader accepts a map only when schema_version is 1, class_count
    /// and the length of classes equal the bound count, and bound_source_model_sha256 equals the
    /// binding's source hash, ignoring case.
    /// </summary>
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; init; }
    [JsonPropertyName("artifact_id")] public string ArtifactId { get; init; } = string.Empty;
    [JsonPropertyName("class_count")] public int ClassCount { get; init; }
    [JsonPropertyName("bound_source_model_sha256")] public string BoundSourceModelSha256 { get; init; } = string.Empty;
    /// <summary>
    /// Each entry's Index must equal its position, and each Name must be non-blank and unique, as
    /// ReadClasses checks.
    /// </summary>
    [JsonPropertyName("classes")] public ModelClass[] Classes { get; init; } = [];
}
