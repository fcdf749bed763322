using System.Text.Json;
using System.Text.Json.Serialization;
using BrineVel.Core;

namespace BrineVel.App;

/// <summary>Signed local trust configuration for the installed/manual model channel.</summary>
internal sealed record ModelTrustConfiguration(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("general_classifier_artifact_id")] string? GeneralClassifierArtifactId,
    [property: JsonPropertyName("package_signing_keys"), JsonRequired]
    Dictionary<string, string> PackageSigningKeys,
    [property: JsonPropertyName("license_signing_keys"), JsonRequired]
    Dictionary<string, string> LicenseSigningKeys,
    [property: JsonPropertyName("production_runtime_approval")]
    ProductionRuntimeActivationApproval? ProductionRuntimeApproval = null,
    [property: JsonPropertyName("test_runtime_approval")]
    TestRuntimeActivationApproval? TestRuntimeApproval = null);
