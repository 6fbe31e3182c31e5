/*
 * Shared constants both ends of the vault transfer and relay protocols must agree on: versions,
 * size limits, the TLS host name, and string tags for message types and fault codes. None of it
 * has behavior, so changing a value changes what goes on the wire. Relay tags carry "relay-" and
 * relay codes "relay_", which keeps them distinct from the vault sets.
 */
using System.Security.Cryptography;

namespace BraviRa.Protocol;

/// <summary>
/// Exact C#/Rust parity helpers for the final-handoff receipt bytes. The receipt is signed as
/// compact UTF-8 JSON whose top-level field order matches <c>FinalHandoffReceipt</c>.
/// </summary>
public static class ReceiptSigning
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// Pairs the P-256 curve with SHA-256, the same curve and hash VaultTransportIdentity uses for
    /// its certificate.
    /// </summary>
    public const string AlgorithmName = "ECDSA-P256-SHA256";
}

public static class VaultTransferProtocol
{
    public const int Version = 1;
    public const int DefaultPort = 47820;
    /// <summary>
    /// The "/1" suffix matches Version, but they are separate literals, so changing one does not
    /// change the other.
    /// </summary>
    public const string ApplicationProtocol = "bravira/1";
    /// <summary>
    /// A stable single-name subject alternative name for the LAN TLS leaf. Trust remains the
    /// public-key pin, so this avoids mDNS-specific hostnames and is shared with Rust.
    /// </summary>
    public const string TransportHostName = "bravira";
    /// <summary>
    /// 256 * 1024 is 262,144 bytes, the cap for one control frame.
    /// </summary>
    public const int MaxControlFrameBytes = 256 * 1024;
    /// <summary>
    /// At 4,194,304 bytes it is sixteen times the default plaintext chunk, which leaves headroom
    /// for encryption framing.
    /// </summary>
    public const int MaxChunkBytes = 4 * 1024 * 1024; // stream-encrypted TLS record payload
    public const int DefaultChunkBytes = 256 * 1024; // plaintext bytes per chunk
}

/// <summary>
/// Member names don't always match the wire strings. For example, QueueThumbnailsWanted is sent as
/// queue-thumbs-wanted, so trace traffic by value.
/// </summary>
public static class VaultMessageTypes
{
    public const string Hello = "hello";
    public const string HelloAck = "hello-ack";
    public const string QueueState = "queue-state";
    public const string QueueThumbnailsWanted = "queue-thumbs-wanted";
    public const string QueueThumbnail = "queue-thumb";
    public const string ChatUp = "chat-up";
    public const string ChatDown = "chat-down";
    public const string Offer = "offer";
    public const string OfferAck = "offer-ack";
    public const string Chunk = "chunk";
    public const string Complete = "complete";
    public const string Receipt = "receipt";
    public const string Rejected = "rejected";
    public const string Bye = "bye";
    public const string Fault = "fault";
}

/// <summary>
/// ConnectToVault is likewise sent as relay-connect rather than a string built from its member
/// name.
/// </summary>
public static class RelayMessageTypes
{
    public const string Challenge = "relay-challenge";
    public const string RegisterVault = "relay-register-vault";
    public const string Registered = "relay-registered";
    public const string ConnectToVault = "relay-connect";
    public const string IncomingSender = "relay-incoming-sender";
    public const string OpenSession = "relay-open-session";
    public const string SessionReady = "relay-session-ready";
    public const string Ping = "relay-ping";
    public const string Pong = "relay-pong";
    public const string Fault = "relay-fault";
}

public static class VaultFaultCodes
{
    public const string ProtocolMismatch = "protocol_mismatch";
    public const string UnknownDevice = "unknown_device";
    public const string DeviceNotApproved = "device_not_approved";
    public const string DeviceRevoked = "device_revoked";
    public const string DevicePaused = "device_paused";
    public const string IdentityConflict = "identity_conflict";
    public const string BadRequest = "bad_request";
    public const string TooLarge = "too_large";
    public const string StorageUnavailable = "storage_unavailable";
    public const string VerificationFailed = "verification_failed";
    public const string InternalError = "internal_error";
}

/// <summary>
/// ProtocolMismatch, IdentityConflict, BadRequest and InternalError mirror vault code names but use
/// distinct strings, so a code alone tells which layer raised it.
/// </summary>
public static class RelayFaultCodes
{
    public const string ProtocolMismatch = "relay_protocol_mismatch";
    public const string UnknownVault = "relay_unknown_vault";
    public const string VaultOffline = "relay_vault_offline";
    public const string BadSignature = "relay_bad_signature";
    public const string IdentityConflict = "relay_identity_conflict";
    public const string BadRequest = "relay_bad_request";
    public const string Busy = "relay_busy";
    public const string Timeout = "relay_timeout";
    public const string LineSilent = "relay_line_silent";
    public const string InternalError = "relay_internal_error";
}
