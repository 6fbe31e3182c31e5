/*
 * Creates, persists and reloads a device's self-signed P-256 TLS certificate, and exposes its
 * Base64 SPKI and SHA-256 fingerprint for pinning. OpenOrCreate generates a PFX only when the file
 * is absent, writes it through a temp file and a no-overwrite rename, then always loads from disk.
 * The key is loaded as persisted and exportable, which is why DeletePersistedKey removes the CNG
 * key container separately from the file. The static helpers work on public-only copies of any
 * certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BraviRa.Protocol;

/// <summary>
/// Owns the durable per-device TLS identity. During the Rust migration the public key in
/// its certificate is also the device identity SPKI; the client binds it to the approved
/// Ed25519 device record before transferring encrypted data.
/// </summary>
public sealed class VaultTransportIdentity : IDisposable
{
    public const string DefaultFileName = "transport-identity.pfx";
    private const int MaximumIdentityBytes = 64 * 1024;

    private VaultTransportIdentity(string path, X509Certificate2 certificate)
    {
        Path = path;
        Certificate = certificate;
        // Both values are computed once. The SPKI changes only with a new key, while the
        // fingerprint also changes if the same key is re-certified.
        PublicKeySpkiBase64 = PublicKeySpkiOf(certificate);
        Fingerprint = FingerprintOf(certificate);
    }

    public string Path { get; }
    public X509Certificate2 Certificate { get; }
    public string PublicKeySpkiBase64 { get; }
    public string Fingerprint { get; }

    public static VaultTransportIdentity OpenOrCreate(
        string stateRoot,
        string commonName,
        string fileName = DefaultFileName,
        bool machineKeySet = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(commonName);
        var root = System.IO.Path.GetFullPath(stateRoot);
        Directory.CreateDirectory(root);
        var path = System.IO.Path.Combine(root, fileName);
        // The check and the write aren't atomic: two racing callers may each generate a key, but
        // the no-overwrite rename lets one file land and the loser loads it.
        if (!File.Exists(path))
        {
            var pfx = CreateSelfSigned(commonName);
            try { WriteCreateNew(path, pfx); }
            catch (IOException) when (File.Exists(path)) { /* another thread won the first-boot race */ }
            finally { CryptographicOperations.ZeroMemory(pfx); }
        }
        return new VaultTransportIdentity(path, Load(path, machineKeySet));
    }

    public static string PublicKeySpkiOf(X509Certificate certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        using var certificate2 = AsCertificate2(certificate);
        var spki = certificate2.PublicKey.ExportSubjectPublicKeyInfo();
        return Convert.ToBase64String(spki);
    }

    public static string FingerprintOf(X509Certificate certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // Hashes the whole DER certificate, not just the key, into 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())).ToLowerInvariant();
    }

    public static bool SamePublicKey(string? left, string? right)
    {
        // Blank input never matches, so SamePublicKey(null, null) is false. Otherwise the strings
        // must be ordinal-equal.
        return !string.IsNullOrWhiteSpace(left) &&
               !string.IsNullOrWhiteSpace(right) &&
               string.Equals(left, right, StringComparison.Ordinal);
    }

    public void DeletePersistedKey()
    {
        try
        {
            using var ecdsa = Certificate.GetECDsaPrivateKey();
            // Only CNG-backed keys have a persisted container to delete; other ECDsa types are
            // left alone.
            if (ecdsa is ECDsaCng cng)
            {
                cng.Key.Delete();
            }
        }
        catch (CryptographicException)
        {
            // File deletion has already removed the reusable identity reference.
        }
    }

    public void Dispose() => Certificate.Dispose();

    private static byte[] CreateSelfSigned(string commonName)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature,
            critical: false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") },
            false));
        var subjectAlternativeName = new SubjectAlternativeNameBuilder();
        // The pinned TLS layer binds this device identity; the LAN address remains a CLI
        // target concern and need not be embedded as a global-DNS SAN.
        subjectAlternativeName.AddDnsName(VaultTransferProtocol.TransportHostName);
        request.CertificateExtensions.Add(subjectAlternativeName.Build());
        // Backdating by a day tolerates clock skew between devices, and the twenty-year end keeps
        // the identity from expiring in normal use.
        using var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(20));
        // Exported without a password; OpenOrCreate zeroes these bytes once they are written.
        return certificate.Export(X509ContentType.Pfx);
    }

    private static X509Certificate2 Load(string path, bool machineKeySet)
    {
        // Reject special file types and unexpectedly large bytes.
        var info = new FileInfo(path);
        // Accepts files of 1 to 65,536 bytes and rejects reparse points such as symlinks before
        // anything is read.
        if (info.Length <= 0 || info.Length > MaximumIdentityBytes ||
            info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("The BraviRa transport identity file is invalid or unsafe.");
        }
        var bytes = File.ReadAllBytes(path);
        try
        {
            // PersistKeySet keeps the private key in the OS store after the certificate is
            // disposed, and machineKeySet picks the machine or user store.
            return X509CertificateLoader.LoadPkcs12(
                bytes,
                password: null,
                keyStorageFlags: X509KeyStorageFlags.Exportable |
                                 X509KeyStorageFlags.PersistKeySet |
                                 (machineKeySet ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet));
        }
        finally
        {
            // Runs even if parsing throws, so the PFX bytes don't stay in the managed array.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static X509Certificate2 AsCertificate2(X509Certificate certificate)
    {
        // Public keys do not need exportable private-key storage and should not become
        // unmanaged-heap plaintext. The returned certificate is disposed by the caller.
        return certificate is X509Certificate2 certificate2
            ? X509CertificateLoader.LoadCertificate(certificate2.RawDataMemory.Span)
            : X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
    }

    private static void WriteCreateNew(string destinationPath, byte[] content)
    {
        var directory = System.IO.Path.GetDirectoryName(destinationPath)!;
        // A hidden, GUID-named file in the target's own directory, e.g.
        // .transport-identity.pfx.<32 hex digits>.tmp, so the Move is a same-volume rename.
        var temporaryPath = System.IO.Path.Combine(
            directory,
            $".{System.IO.Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(content);
                // Forces the bytes to disk before the rename publishes the file.
                stream.Flush(true);
            }
            // If the destination already exists this throws IOException, which OpenOrCreate's
            // filter absorbs.
            File.Move(temporaryPath, destinationPath, overwrite: false);
        }
        finally
        {
            try
            {
                // After a successful Move this is a no-op. On failure it removes the leftover,
                // ignoring IOException so the original error surfaces.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (IOException)
            {
            }
        }
    }
}
