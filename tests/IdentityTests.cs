/*
 * Tests for the transport identity kept in a folder. Opening the same folder twice yields the same
 * key, fingerprint and usable private key, while an empty certificate file is refused. Relay
 * identity proofs sign a fresh nonce bound to a context string and need the private key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BraviRa.Protocol;

namespace BraviRa.Protocol.Tests;

public class IdentityTests
{
    [Fact]
    public void OpenOrCreate_reloads_the_same_identity_and_refuses_an_empty_file()
    {
        // A fresh temporary folder means the first call creates the identity and the second one
        // loads it.
        string folder = Directory.CreateTempSubdirectory().FullName;
        using VaultTransportIdentity created = VaultTransportIdentity.OpenOrCreate(folder, "device");
        using VaultTransportIdentity reloaded = VaultTransportIdentity.OpenOrCreate(folder, "device");

        Assert.Equal(created.Fingerprint, reloaded.Fingerprint);
        Assert.Equal(created.PublicKeySpkiBase64, reloaded.PublicKeySpkiBase64);
        Assert.True(reloaded.Certificate.HasPrivateKey);
        // SamePublicKey compares the stored base64 public key with one taken back out of the
        // reloaded certificate.
        Assert.True(VaultTransportIdentity.SamePublicKey(
            created.PublicKeySpkiBase64, VaultTransportIdentity.PublicKeySpkiOf(reloaded.Certificate)));
        // A null key never matches, not even an empty one.
        Assert.False(VaultTransportIdentity.SamePublicKey(null, ""));

        File.WriteAllBytes(Path.Combine(folder, "empty.pfx"), []);
        // The third argument names the certificate file. A zero-length file is not treated as
        // absent and regenerated; it throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => VaultTransportIdentity.OpenOrCreate(folder, "device", "empty.pfx"));
    }

    [Fact]
    public void Sign_binds_the_nonce_to_its_context_and_needs_the_private_key()
    {
        using VaultTransportIdentity identity =
            VaultTransportIdentity.OpenOrCreate(Directory.CreateTempSubdirectory().FullName, "vault");
        byte[] nonce = RelayIdentityProof.CreateNonce();
        // Nonces have the protocol's fixed challenge length, and two calls give different values.
        Assert.Equal(VaultRelayProtocol.ChallengeNonceBytes, nonce.Length);
        Assert.NotEqual(nonce, RelayIdentityProof.CreateNonce());

        byte[] signature = Convert.FromBase64String(RelayIdentityProof.Sign(identity.Certificate, nonce, "session-1"));
        using ECDsa key = identity.Certificate.GetECDsaPublicKey()!;
        // The signed bytes are the nonce, a 0x1F separator byte, then the UTF-8 context, hashed
        // with SHA-256. The signature comes back as base64.
        Assert.True(key.VerifyData((byte[])[.. nonce, 0x1F, .. "session-1"u8], signature, HashAlgorithmName.SHA256));
        // The same signature fails for another context, so a proof cannot be replayed for a
        // different session.
        Assert.False(key.VerifyData((byte[])[.. nonce, 0x1F, .. "session-2"u8], signature, HashAlgorithmName.SHA256));

        using X509Certificate2 publicOnly = X509CertificateLoader.LoadCertificate(identity.Certificate.RawData);
        // A certificate loaded only from RawData has no private key, so Sign throws
        // InvalidOperationException. The context argument may be left out here.
        Assert.Throws<InvalidOperationException>(() => RelayIdentityProof.Sign(publicOnly, nonce));
    }
}
