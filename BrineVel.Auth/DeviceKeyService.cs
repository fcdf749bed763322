using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BrineVel.Auth;

/// <summary>
/// The device's persisted RSA-3072 key in the Windows CNG software key store of the current user
/// ("RSA-3072-CNG"). The private key never leaves CNG (not exportable); the server wraps each
/// model DEK to its public half with RSA-OAEP-SHA256.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DeviceKeyService
{
    private const string DefaultKeyName = "BrineVel.DeviceKey.RSA3072.v1";
    private const int KeySizeBits = 3072;
    private readonly string _keyName;

    public DeviceKeyService(string keyName = DefaultKeyName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyName);
        _keyName = keyName;
    }

    public DevicePublicIdentity GetOrCreatePublicIdentity()
    {
        using var rsa = new RSACng(OpenOrCreate());
        var spki = rsa.ExportSubjectPublicKeyInfo();
        return new DevicePublicIdentity(spki, Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant());
    }

    /// <summary>Returns the unwrapped DEK; the caller zeroes it.</summary>
    public byte[] UnwrapDek(byte[] wrappedDek)
    {
        ArgumentNullException.ThrowIfNull(wrappedDek);
        using var rsa = new RSACng(OpenOrCreate());
        return rsa.Decrypt(wrappedDek, RSAEncryptionPadding.OaepSHA256);
    }

    private CngKey OpenOrCreate()
    {
        if (CngKey.Exists(_keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            return CngKey.Open(_keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        var parameters = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption,
        };
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(KeySizeBits), CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, _keyName, parameters);
    }
}
