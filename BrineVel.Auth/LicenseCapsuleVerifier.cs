/*
 * Checks a signed model licence capsule and, if it holds, returns its payload with the wrapped
 * data key. Verify first checks the capsule's shape and finds a trusted signing key. It then
 * checks the Ed25519 signature over a fixed domain prefix followed by the canonical JSON of the
 * unsigned capsule. Only after that does it parse timestamps and bind the capsule to the caller's
 * account, device, package, artifacts, clock and client version. Any failure throws
 * CryptographicException, and decoded signature and message buffers are zeroed whether or not
 * verification succeeds.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BrineVel.Auth;

/// <summary>
/// Describes the local environment a capsule must match; Now is the clock used for the validity
/// window, and ArtifactIds must match the capsule's list in the same order.
/// </summary>
public sealed record LicenseValidationContext(
    string UserId,
    string DeviceId,
    string DevicePublicKeySha256,
    string PackageId,
    string PackageVersion,
    string ModelVersion,
    IReadOnlyCollection<string> ArtifactIds,
    string ClientVersion,
    DateTimeOffset Now);

/// <summary>
/// WrappedDek holds the 384 decoded bytes of the capsule's wrapped key, and the caller owns the
/// array.
/// </summary>
public sealed record VerifiedLicenseCapsule(
    LicenseCapsulePayload Payload,
    byte[] WrappedDek);

public sealed class LicenseCapsuleVerifier
{
    /// <summary>
    /// The prefix is fed to the verifier before the message, so only signatures made over this
    /// exact prefix plus the message verify.
    /// </summary>
    internal static readonly byte[] Domain = "BrineVel-Model-License-v1\0"u8.ToArray();
    /// <summary>
    /// Upper bound on ExpiresAt minus IssuedAt: expiry exactly 72 hours after issue passes, one
    /// second later fails.
    /// </summary>
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(72);
    /// <summary>
    /// Clock skew allowed in both time checks: notBefore may precede issuedAt by this much, and the
    /// local clock may be this far behind notBefore.
    /// </summary>
    private static readonly TimeSpan MaximumIssuerClockLead = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Maps a signing key id to a raw Ed25519 public key; any entry not exactly 32 bytes is treated
    /// as untrusted in Verify.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _publicKeys;

    public LicenseCapsuleVerifier(IReadOnlyDictionary<string, byte[]> publicKeys)
    {
        _publicKeys = publicKeys ?? throw new ArgumentNullException(nameof(publicKeys));
    }

    public VerifiedLicenseCapsule Verify(
        SignedLicenseCapsule capsule,
        LicenseValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(capsule);
        ArgumentNullException.ThrowIfNull(context);
        // The signature is verified over this unsigned form, so every field checked later is
        // covered by it.
        var signed = capsule.ToUnsigned();
        // Shape checks run before key lookup and signature work, so malformed capsules fail early
        // with a generic contract error.
        Validate(signed, capsule.Signature);
        if (!_publicKeys.TryGetValue(signed.SigningKeyId, out var publicKey) || publicKey.Length != 32)
        {
            throw new CryptographicException("模型许可签名密钥不受信任。");
        }
        var signature = Decode(capsule.Signature.SignatureBase64, 64, "模型许可签名");
        // Signer and verifier must agree on CanonicalJson's byte output; any difference in field
        // order or formatting breaks verification.
        var message = CanonicalJson.Serialize(signed);
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
            verifier.BlockUpdate(Domain, 0, Domain.Length);
            verifier.BlockUpdate(message, 0, message.Length);
            if (!verifier.VerifySignature(signature))
            {
                throw new CryptographicException("模型许可签名无效。");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(message);
        }
        // Timestamps are parsed only after the signature passes, so their format errors are
        // reported only for authentically signed capsules.
        var payload = ParseTimestamps(signed);
        Bind(payload, context);
        var wrapped = Decode(signed.WrappedDekBase64, 384, "模型许可包装密钥");
        return new VerifiedLicenseCapsule(payload, wrapped);
    }

    private static void Validate(
        LicenseCapsuleUnsigned capsule,
        LicenseSignatureEnvelope signature)
    {
        // The artifact list must have 2 to 64 non-blank entries with no ordinal duplicates, and
        // the envelope's key id must equal the signed SigningKeyId.
        var invalid =
            capsule.SchemaVersion != 1
            || string.IsNullOrWhiteSpace(capsule.LicenseId)
            || string.IsNullOrWhiteSpace(capsule.UserId)
            || string.IsNullOrWhiteSpace(capsule.DeviceId)
            || string.IsNullOrWhiteSpace(capsule.PackageId)
            || string.IsNullOrWhiteSpace(capsule.ModelVersion)
            || !IsDigest(capsule.DevicePublicKeySha256)
            || !SemanticVersion.IsValid(capsule.PackageVersion)
            || !SemanticVersion.IsValid(capsule.MinimumClientVersion)
            || capsule.ArtifactIds is null
            || capsule.ArtifactIds.Length is < 2 or > 64
            || capsule.ArtifactIds.Any(string.IsNullOrWhiteSpace)
            || capsule.ArtifactIds.Distinct(StringComparer.Ordinal).Count()
                != capsule.ArtifactIds.Length
            || !string.Equals(capsule.WrapAlgorithm, "RSA-OAEP-SHA256", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(capsule.SigningKeyId)
            || signature is null
            || !string.Equals(signature.Algorithm, "Ed25519", StringComparison.Ordinal)
            || !string.Equals(signature.KeyId, capsule.SigningKeyId, StringComparison.Ordinal);
        if (invalid)
        {
            throw new CryptographicException("模型许可契约无效。");
        }
        // Decodes the wrapped key only to check its encoding and 384-byte length, then discards
        // the bytes; Verify decodes it again for the result.
        CryptographicOperations.ZeroMemory(Decode(
            capsule.WrappedDekBase64,
            384,
            "模型许可包装密钥"));
    }

    private static LicenseCapsulePayload ParseTimestamps(LicenseCapsuleUnsigned capsule)
    {
        var issuedAt = ParseTimestamp(capsule.IssuedAt, "issued_at");
        var notBefore = ParseTimestamp(capsule.NotBefore, "not_before");
        var expiresAt = ParseTimestamp(capsule.ExpiresAt, "expires_at");
        var entitlementExpiresAt = capsule.EntitlementExpiresAt is null
            ? (DateTimeOffset?)null
            : ParseTimestamp(capsule.EntitlementExpiresAt, "entitlement_expires_at");
        return new LicenseCapsulePayload(
            capsule.SchemaVersion,
            capsule.LicenseId,
            capsule.UserId,
            capsule.DeviceId,
            capsule.DevicePublicKeySha256,
            capsule.PackageId,
            capsule.PackageVersion,
            capsule.ModelVersion,
            capsule.ArtifactIds,
            capsule.WrappedDekBase64,
            capsule.WrapAlgorithm,
            issuedAt,
            notBefore,
            expiresAt,
            entitlementExpiresAt,
            capsule.MinimumClientVersion,
            capsule.SigningKeyId);
    }

    private static void Bind(
        LicenseCapsulePayload capsule,
        LicenseValidationContext context)
    {
        Same(capsule.UserId, context.UserId, "账号");
        Same(capsule.DeviceId, context.DeviceId, "设备");
        Same(
            capsule.DevicePublicKeySha256,
            context.DevicePublicKeySha256,
            "设备公钥");
        Same(capsule.PackageId, context.PackageId, "模型包");
        Same(capsule.PackageVersion, context.PackageVersion, "模型包版本");
        Same(capsule.ModelVersion, context.ModelVersion, "模型版本");
        // Order-sensitive ordinal comparison: the same ids in a different order are rejected.
        if (!capsule.ArtifactIds.SequenceEqual(context.ArtifactIds, StringComparer.Ordinal))
        {
            throw new CryptographicException("模型许可 artifact 绑定无效。");
        }
        // && binds tighter than ||, so the entitlement bound applies only when
        // EntitlementExpiresAt is present.
        if (capsule.NotBefore < capsule.IssuedAt.Subtract(MaximumIssuerClockLead)
            || capsule.ExpiresAt <= capsule.NotBefore
            || capsule.ExpiresAt - capsule.IssuedAt > MaximumLifetime
            || capsule.EntitlementExpiresAt is { } entitlement
            && capsule.ExpiresAt > entitlement)
        {
            throw new CryptographicException("模型许可时间范围无效。");
        }
        // Example: with notBefore 12:00, a local clock of 11:56 passes but 11:54 fails; expiry is
        // exclusive, so Now equal to ExpiresAt already fails.
        if (context.Now.Add(MaximumIssuerClockLead) < capsule.NotBefore
            || context.Now >= capsule.ExpiresAt)
        {
            throw new CryptographicException("模型许可尚未生效或已经到期。");
        }
        if (!SemanticVersion.IsValid(context.ClientVersion)
            || !SemanticVersion.IsAtLeast(
                context.ClientVersion,
                capsule.MinimumClientVersion))
        {
            throw new CryptographicException("客户端版本低于模型许可最低要求。");
        }
    }

    private static DateTimeOffset ParseTimestamp(string value, string name)
    {
        // Only whole seconds with a literal Z are accepted; fractional seconds or numeric offsets
        // fail, and the result always has a zero offset.
        if (!DateTimeOffset.TryParseExact(
            value,
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed))
        {
            throw new CryptographicException("模型许可 " + name + " 不是规范 UTC 时间。");
        }
        return parsed;
    }

    private static byte[] Decode(
        string? value,
        int expectedLength,
        string name)
    {
        try
        {
            // A null value becomes empty and decodes to zero bytes, so it fails the length check
            // instead of throwing a null argument error.
            var bytes = Convert.FromBase64String(value ?? string.Empty);
            // The round-trip comparison rejects any text that is not the exact canonical Base64 of
            // the bytes, such as embedded whitespace, even when it decodes.
            if (bytes.Length != expectedLength
                || !string.Equals(
                    Convert.ToBase64String(bytes),
                    value,
                    StringComparison.Ordinal))
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw new CryptographicException(name + "编码或长度无效。");
            }
            return bytes;
        }
        catch (FormatException error)
        {
            throw new CryptographicException(name + "编码无效。", error);
        }
    }

    private static bool IsDigest(string value)
    {
        // Requires exactly 64 lowercase hex characters; an uppercase digest is rejected.
        return value is not null
            && value.Length == 64
            && value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static void Same(string expected, string actual, string name)
    {
        // The capsule value is checked for blankness, so a blank capsule field fails even when the
        // context value is also blank.
        if (string.IsNullOrWhiteSpace(expected)
            || !string.Equals(expected, actual, StringComparison.Ordinal))
        {
            throw new CryptographicException("模型许可" + name + "绑定不匹配。");
        }
    }
}
