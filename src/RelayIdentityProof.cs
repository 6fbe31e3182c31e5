using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BraviRa.Protocol;

/// <summary>
/// Models the relay's challenge/response identity proof.
/// The relay picks a fresh random nonce; the peer signs it with the ECDsa private key
/// of its transport identity certificate.
/// </summary>
public static class RelayIdentityProof
{
    /// <summary>Generates a fresh relay nonce.</summary>
    /// <returns>32 random bytes, unique per challenge.</returns>
    public static byte[] CreateNonce()
    {
        // Thirty-two bytes from the cryptographic RNG. A new value is drawn for each challenge.
        return RandomNumberGenerator.GetBytes(VaultRelayProtocol.ChallengeNonceBytes);
    }

    /// <summary>Byte string actually signed for a nonce plus a direction/purpose context, so
    /// a signature valid in one context can never be replayed in another.</summary>
    internal static byte[] BytesToSign(byte[] nonce, string? context)
    {
        // A null context is signed as empty, so null and "" give interchangeable signatures.
        byte[] contextBytes = Encoding.UTF8.GetBytes(context ?? string.Empty);
        byte[] material = new byte[nonce.Length + 1 + contextBytes.Length];
        nonce.CopyTo(material, 0);
        // A 0x1F unit-separator byte sits between nonce and context. For a 32-byte nonce and
        // context "abc", the material is 36 bytes with the separator at index 32.
        material[nonce.Length] = 0x1F;
        contextBytes.CopyTo(material, nonce.Length + 1);
        return material;
    }

    /// <summary>Signs a relay nonce with the transport identity's private key (base64 ECDsa
    /// signature over SHA-256).</summary>
    /// <param name="certificate">The transport identity. Its private key must
    /// still be available; a public-only certificate is rejected rather than silently failing.</param>
    /// <param name="nonce">The relay's challenge material.</param>
    /// <param name="context">Direction/purpose context.</param>
    /// <returns>Base64 signature.</returns>
    public static string Sign(X509Certificate2 certificate, byte[] nonce, string? context = null)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(nonce);

        using ECDsa ecdsa = certificate.GetECDsaPrivateKey()
                            ?? throw new InvalidOperationException("The transport identity has no usable private key.");

        // SignData hashes the material with SHA-256 itself, so callers pass raw material, not a
        // digest. The key is disposed after this call, so it is fetched again on every signature.
        byte[] signature = ecdsa.SignData(BytesToSign(nonce, context), HashAlgorithmName.SHA256);
        return Convert.ToBase64String(signature);
    }
}
