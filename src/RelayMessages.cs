namespace BraviRa.Protocol;

/* Control-plane messages for the relay transport. */

/// <summary>Sent by the relay when a peer's link registers.</summary>
public sealed record RelayRegisteredMessage(string VaultId, string Message);

/// <summary>First message from a peer's relay link, telling the relay which vault this link
/// is acting on behalf of.</summary>
public sealed record RelayConnectMessage(int ProtocolVersion, string VaultId);

/// <summary>Relay to a receiver: a session was opened by an incoming connection.</summary>
public sealed record RelayIncomingSenderMessage(string SessionId, string SenderAddress);

/// <summary>Vault to relay: open the session a sender asked for, carrying a base64 signature.</summary>
public sealed record RelayOpenSessionMessage(
    int    ProtocolVersion,
    string VaultId,
    string SessionId,
    string SignatureBase64);

/// <summary>Relay to both parties: the session is open and data may flow.</summary>
public sealed record RelaySessionReadyMessage(string SessionId, string Message);

/// <summary>Relay to either party when a request is refused.</summary>
public sealed record RelayFaultMessage(string Code, string Reason);

/// <summary>The empty body of relay-ping and relay-pong.</summary>
public sealed record RelayProbe;
