/*
 * Immutable positional records that carry package and model metadata with no behaviour of their
 * own, so equality compares every member by value.
 */
using System.Collections.Immutable;

namespace BrineVel.Inference.ModelPackages;

public sealed record EncryptedRuntimePackageContext(
    string PackageId,
    string PackageVersion,
    string ModelVersion,
    string ModelContractVersion,
    string InputContractVersion,
    string OutputContractVersion,
    int GeneralClassCount,
    string AuthenticatedManifestSha256);

/// <summary>
/// Unlike the recognition binding below, the tensor contract, dynamic contract and preprocess steps
/// are required here.
/// </summary>
public sealed record WindowsRuntimeArtifactBinding(
    string ArtifactId,
    string Role,
    string LogicalRuntimePath,
    string Task,
    OnnxTensorContract TensorContract,
    string PreprocessContract,
    ImmutableArray<string> PreprocessSteps,
    OnnxDynamicContract DynamicContract);

/// <summary>
/// Omitted optional members default to empty strings, null contracts, and a default ImmutableArray
/// whose IsDefault is true and whose Length or enumeration throws, so check IsDefault before
/// reading PreprocessSteps.
/// </summary>
public sealed record WindowsRecognitionModelBinding(
    string Consumer,
    string ModelArtifactId,
    string ClassMapArtifactId,
    ModelTask Task,
    int ClassCount,
    string InputContract,
    string PreprocessContract,
    string OutputContract,
    ImmutableArray<int> SupportedTestedSizes,
    string ModelLogicalRuntimePath = "",
    string ClassMapLogicalRuntimePath = "",
    OnnxTensorContract? TensorContract = null,
    ImmutableArray<string> PreprocessSteps = default,
    OnnxDynamicContract? DynamicContract = null,
    string SourceModelSha256 = "");
