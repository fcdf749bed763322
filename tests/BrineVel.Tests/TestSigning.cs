using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BrineVel.Tests;

/// <summary>Ed25519 signatures with keys the tests make and hand to the verifiers themselves.</summary>
internal static class TestSigning
{
    /// <summary>Signs the concatenation of <paramref name="parts"/> (a domain prefix, then the message).</summary>
    public static byte[] Ed25519(Ed25519PrivateKeyParameters key, params byte[][] parts)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        foreach (var part in parts) signer.BlockUpdate(part, 0, part.Length);
        return signer.GenerateSignature();
    }
}
