/*
 * Declares JSON records for a relay challenge and a vault registration. The wire names nonce,
 * publicKey and signature drop the Base64 and Spki suffixes of their C# names.
 */
using System.Text.Json.Serialization;

namespace BraviRa.Protocol;

/// <summary>
/// System.Text.Json writes ServerTimeUtc as an ISO 8601 string that includes its offset.
/// </summary>
public sealed record RelayChallengeMessage(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("nonce")] string NonceBase64,
    [property: JsonPropertyName("serverTimeUtc")] DateTimeOffset ServerTimeUtc);

public sealed record RelayRegisterVaultMessage(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("vaultId")] string VaultId,
    [property: JsonPropertyName("publicKey")] string PublicKeySpkiBase64,
    [property: JsonPropertyName("signature")] string SignatureBase64);
