namespace BraviRa.Protocol;

/// <summary>
/// The sender's opening message. The Vault answers a ProtocolVersion other than
/// VaultTransferProtocol.Version with a protocol_mismatch fault.
/// </summary>
public sealed record HelloMessage(int ProtocolVersion, string DeviceId);

/// <summary>
/// The Vault's answer to hello. Optional fields default so a Vault that omits them still
/// deserializes; VaultHandshakeResult carries them on to the caller.
/// </summary>
public sealed record HelloAckMessage(
    bool Accepted,
    string VaultId,
    string DeviceState,
    string Message,
    ReceiptSigningIdentity? ReceiptSigning = null,
    bool WantsQueueState = false,
    bool WantsQueueThumbnails = false,
    IReadOnlyList<string>? SendFirst = null,
    SendLimitMessage? SendLimit = null);

/// <summary>The pace the Vault asks this sender to keep, in bytes per second.</summary>
public sealed record SendLimitMessage(long BytesPerSecond);

/// <summary>The empty body of bye.</summary>
public sealed record ByeMessage;
