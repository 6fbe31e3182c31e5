/*
 * Tests for receipt signature checking against an identity derived from a P-256 public key. Signed
 * builds a receipt that names the identity, signs its canonical bytes with ECDSA over SHA-256 in
 * DER form, and attaches the signature. The tests show which field changes still verify and which
 * do not. Malformed receipts or identities yield false rather than an exception, and
 * ValidateIdentity insists that the key id belongs to the key.
 */
using System.Security.Cryptography;
using BraviRa.Protocol;

namespace BraviRa.Protocol.Tests;

public class ReceiptTests
{
    /// <summary>
    /// One key is shared by every test, and Identity is derived from its exported public key.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly ReceiptSigningIdentity Identity =
        ReceiptSignatureVerifier.CreateIdentity(Key.ExportSubjectPublicKeyInfo());

    private static VaultReceipt Signed()
    {
        // The receipt carries the identity's algorithm and key id so that it names its signer. The
        // digest is 64 hex characters.
        VaultReceipt receipt = new(1, "receipt-1", "vault-1", "item-1", "device-1", 42,
            new string('a', 64), "photos/2026/a.jpg", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
            Identity.Algorithm, Identity.KeyId);
        byte[] signature = Key.SignData(ReceiptSignatureVerifier.CreateCanonicalBytes(receipt),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The signature was made before the signature field was set, yet Verify accepts it. So the
        // canonical bytes cannot include the signature field.
        return receipt with { SignatureBase64 = Convert.ToBase64String(signature) };
    }

    [Fact]
    public void Verify_accepts_only_the_pinned_key_over_the_same_fields()
    {
        VaultReceipt receipt = Signed();
        Assert.True(ReceiptSignatureVerifier.Verify(receipt, Identity));
        // An upper-case digest and backslash separators still verify, so canonical bytes normalize
        // digest case and path separators.
        Assert.True(ReceiptSignatureVerifier.Verify(
            receipt with { Sha256 = receipt.Sha256.ToUpperInvariant(), StoredRelativePath = @"photos\2026\a.jpg" },
            Identity));

        // A size changed by one byte breaks the signature.
        Assert.False(ReceiptSignatureVerifier.Verify(receipt with { Size = 43 }, Identity));
        // Even with the right key, a receipt naming another key id is refused.
        Assert.False(ReceiptSignatureVerifier.Verify(receipt with { SigningKeyId = "p256-sha256-other" }, Identity));
        // Seventy zero bytes decode as base64 but are not a valid signature, and the result is
        // false.
        Assert.False(ReceiptSignatureVerifier.Verify(
            receipt with { SignatureBase64 = Convert.ToBase64String(new byte[70]) }, Identity));

        using ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        ReceiptSigningIdentity otherIdentity = ReceiptSignatureVerifier.CreateIdentity(other.ExportSubjectPublicKeyInfo());
        // A different key with its own matching key id still cannot verify a receipt signed by
        // Key.
        Assert.False(ReceiptSignatureVerifier.Verify(receipt with { SigningKeyId = otherIdentity.KeyId }, otherIdentity));
    }

    [Fact]
    public void Verify_returns_false_for_malformed_receipts_and_identities()
    {
        VaultReceipt receipt = Signed();
        // Unparseable key text and null required fields both return false instead of throwing.
        Assert.False(ReceiptSignatureVerifier.Verify(receipt, Identity with { PublicKeySpkiBase64 = "not base64!" }));
        Assert.False(ReceiptSignatureVerifier.Verify(receipt with { Sha256 = null! }, Identity));
        Assert.False(ReceiptSignatureVerifier.Verify(receipt with { ItemId = null! }, Identity));
    }

    [Fact]
    public void ValidateIdentity_refuses_a_key_id_that_is_not_its_keys()
    {
        // A matching identity passes without throwing.
        ReceiptSignatureVerifier.ValidateIdentity(Identity);
        Assert.Throws<InvalidDataException>(() =>
            ReceiptSignatureVerifier.ValidateIdentity(Identity with { KeyId = "p256-sha256-" + new string('0', 64) }));
    }
}
