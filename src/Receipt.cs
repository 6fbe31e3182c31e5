using System.Security.Cryptography;
using System.Text;

namespace BraviRa.Protocol;

/// <summary>The vault's own signed statement that it holds an item.</summary>
///
/// <remarks>
/// <para>What it proves, with the key it names, is that the vault stored
/// these bytes at this moment. The sender's own copy alone proves only that
/// the sender meant to send them.</para>
/// </remarks>
public sealed record VaultReceipt(
    int SchemaVersion,
    string ReceiptId,
    string VaultId,
    string ItemId,
    string DeviceId,
    long Size,
    string Sha256,
    string StoredRelativePath,
    DateTimeOffset ProtectedUtc,
    DateTimeOffset ReceiptCreatedUtc,
    string SignatureAlgorithm,
    string SigningKeyId,
    string? SignatureBase64 = null);

/// <summary>
/// The vault's receipt-signing public key as the sender pins it; KeyId is derived from the key.
/// </summary>
public sealed record ReceiptSigningIdentity(
    int Version,
    string Algorithm,
    string KeyId,
    string PublicKeySpkiBase64);

/// <summary>
/// Verifying a vault's signed claim that it holds an item.
/// </summary>
public static class ReceiptSignatureVerifier
{
    /// <summary>
    /// Written first, with its length, into every signed byte sequence, so a signature made over
    /// this layout cannot be mistaken for one made over some other structure that happens to share
    /// field bytes.
    /// </summary>
    private static readonly byte[] DomainSeparator = Encoding.ASCII.GetBytes(
        "BraviRa-Signed-Receipt-v1");

    /// <summary>
    /// Whether the receipt is signed by the key the sender paired with, over
    /// exactly these bytes.
    /// </summary>
    public static bool Verify(VaultReceipt receipt, ReceiptSigningIdentity identity)
    {
        // A null receipt or identity is a caller error and throws. Everything malformed inside
        // them returns false instead.
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(identity);

        // Declared outside the try so the finally block can clear whichever buffers were already
        // allocated when a decode or import throws.
        byte[]? publicKey = null, signature = null, canonical = null;
        try
        {
            // The name a vault's pinned identity carries must be the name of the
            // key it actually holds — never one travelling with the receipt.
            if (!SameIdentity(CreateIdentityFromConfiguration(identity), identity)
                || !string.Equals(receipt.SignatureAlgorithm, identity.Algorithm, StringComparison.Ordinal)
                || !string.Equals(receipt.SigningKeyId, identity.KeyId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(receipt.SignatureBase64))
                return false;
            publicKey = Convert.FromBase64String(identity.PublicKeySpkiBase64);
            signature = Convert.FromBase64String(receipt.SignatureBase64);
            canonical = CreateCanonicalBytes(receipt);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out int read);
            // The read count must equal the whole buffer, so trailing bytes after the key are
            // rejected. The key size check keeps this to P-256 even when the encoding imports
            // cleanly.
            return read == publicKey.Length && ecdsa.KeySize == 256
                && ecdsa.VerifyData(canonical, signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception exception) when (exception is FormatException
            or CryptographicException or InvalidDataException)
        {
            // Malformed is "not proven".
            return false;
        }
        finally
        {
            if (publicKey is not null) CryptographicOperations.ZeroMemory(publicKey);
            if (signature is not null) CryptographicOperations.ZeroMemory(signature);
            if (canonical is not null) CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>Validates a pinned identity record and derives its name.</summary>
    public static void ValidateIdentity(ReceiptSigningIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (!SameIdentity(CreateIdentityFromConfiguration(identity), identity))
            throw new InvalidDataException(
                "The configured receipt-signing public-key identity is invalid.");
    }

    /// <summary>Builds the identity for a public key this process holds.</summary>
    internal static ReceiptSigningIdentity CreateIdentity(byte[] publicKeySpki)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out int read);
        if (read != publicKeySpki.Length || ecdsa.KeySize != 256)
            throw new InvalidDataException(
                "Receipt-signing public key is not ECDSA P-256.");
        // The key id is "p256-sha256-" plus the lowercase hex of SHA-256 over the exact SPKI
        // bytes, 64 hex characters in all, so a different key or a different encoding of one gives
        // a different id.
        byte[] hash = SHA256.HashData(publicKeySpki);
        try
        {
            return new ReceiptSigningIdentity(
                1,
                ReceiptSigning.AlgorithmName,
                "p256-sha256-" + Convert.ToHexString(hash).ToLowerInvariant(),
                Convert.ToBase64String(publicKeySpki));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    /// <summary>
    /// Compares every field ordinally. Verify and ValidateIdentity use it to check that a
    /// configured record matches what its own public key derives.
    /// </summary>
    internal static bool SameIdentity(ReceiptSigningIdentity left, ReceiptSigningIdentity right) =>
        left.Version == right.Version
        && string.Equals(left.Algorithm, right.Algorithm, StringComparison.Ordinal)
        && string.Equals(left.KeyId, right.KeyId, StringComparison.Ordinal)
        && string.Equals(left.PublicKeySpkiBase64, right.PublicKeySpkiBase64, StringComparison.Ordinal);

    /// <summary>
    /// The unambiguous byte sequence a receipt's signature is made and
    /// checked over: the receipt's own fields, in their declared order, as
    /// length-prefixed UTF-8 under the domain separator.
    /// </summary>
    internal static byte[] CreateCanonicalBytes(VaultReceipt receipt)
    {
        using var stream = new MemoryStream(512);
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // Field order and encoding here must match the signer exactly, or every signature fails.
        // Integers are written little-endian by BinaryWriter.
        writer.Write(DomainSeparator.Length);
        writer.Write(DomainSeparator);
        writer.Write(receipt.SchemaVersion);
        WriteCanonicalString(writer, receipt.ReceiptId);
        WriteCanonicalString(writer, receipt.VaultId);
        WriteCanonicalString(writer, receipt.ItemId);
        WriteCanonicalString(writer, receipt.DeviceId);
        writer.Write(receipt.Size);
        // The hash is lowercased and backslashes become slashes before signing, so "AB" against
        // "ab" or "a\b" against "a/b" still verify alike.
        WriteCanonicalString(writer, receipt.Sha256?.ToLowerInvariant());
        WriteCanonicalString(writer, receipt.StoredRelativePath?.Replace('\\', '/'));
        // Ticks come from the UTC value, so the same instant sent with a different offset still
        // yields identical bytes.
        writer.Write(receipt.ProtectedUtc.UtcDateTime.Ticks);
        writer.Write(receipt.ReceiptCreatedUtc.UtcDateTime.Ticks);
        WriteCanonicalString(writer, receipt.SignatureAlgorithm);
        WriteCanonicalString(writer, receipt.SigningKeyId);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Validates configuration-supplied identity and derives its name.</summary>
    private static ReceiptSigningIdentity CreateIdentityFromConfiguration(
        ReceiptSigningIdentity identity)
    {
        // Only version 1 and the one algorithm name are accepted. Anything else throws before the
        // key is decoded.
        if (identity.Version != 1
            || !string.Equals(identity.Algorithm, ReceiptSigning.AlgorithmName, StringComparison.Ordinal))
            throw new InvalidDataException("Unsupported receipt-signing identity.");
        try
        {
            byte[] publicKeyBytes = Convert.FromBase64String(identity.PublicKeySpkiBase64);
            try
            {
                return CreateIdentity(publicKeyBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(publicKeyBytes);
            }
        }
        catch (FormatException exception)
        {
            // Both decode and import failures surface as InvalidDataException, so callers handle
            // one type for a bad configured key. Verify catches that type and returns false.
            throw new InvalidDataException(
                "Receipt-signing public key is not valid Base64.", exception);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("Receipt-signing public key is invalid.", exception);
        }
    }

    private static void WriteCanonicalString(BinaryWriter writer, string? value)
    {
        // A null field throws here instead of being written as empty. The length prefix keeps
        // adjacent strings unambiguous: "ab"+"c" and "a"+"bc" encode differently.
        byte[] bytes = Encoding.UTF8.GetBytes(
            value ?? throw new InvalidDataException("Signed receipt field is missing."));
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }
}
