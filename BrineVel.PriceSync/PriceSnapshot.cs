using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.PriceSync;

/// <summary>
/// A stable-ID+standard-name catalogue entry with a sale price and validity
/// window.
/// </summary>
public sealed record PriceItem(
    string StableItemId,
    string StandardName,
    long SalePrice,
    DateTimeOffset ObservedAt,
    DateTimeOffset ExpiresAt,
    string SourceId,
    string SourceKind);

/// <summary>
/// BaseRevision is left out of the serialized JSON when null, rather than written as null, so a
/// package without a base revision carries no such field.
/// </summary>
public sealed record PackageReference(
    string PackageType,
    string DownloadUrl,
    string ContentType,
    string Compression,
    long SizeBytes,
    string Sha256,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? BaseRevision = null);

/// <summary>
/// Describes one snapshot revision, with one reference each for the full and the delta package.
/// </summary>
public sealed record Manifest(
    int SchemaVersion,
    string ArtifactType,
    string VersionId,
    string Channel,
    long Revision,
    DateTimeOffset GeneratedAt,
    DateTimeOffset EarliestExpiresAt,
    DateTimeOffset LatestExpiresAt,
    int ItemCount,
    PackageReference Full,
    PackageReference Delta);

/// <summary>
/// Detached signature for a Manifest; the signature bytes travel as base64 text in SignatureBase64.
/// </summary>
public sealed record Signature(string Algorithm, string KeyId, string SignatureBase64);

/// <summary>The pair a client consumes: the manifest and its detached
/// signature, with a state and notice.</summary>
public sealed record Delivery(
    string State,
    string Notice,
    Manifest Manifest,
    Signature Signature);
