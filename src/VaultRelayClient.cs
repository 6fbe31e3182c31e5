using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace BraviRa.Protocol;

/// <summary>
/// One held connection to a rendezvous that is carrying someone for us.
/// </summary>
/// <remarks>
/// The same connection is kept for the whole exchange rather than
/// re-dialled.
/// </remarks>
public sealed class RelayConnection : IDisposable
{
    private readonly TcpClient client;
    private readonly SslStream ssl;
    private readonly VaultFrameStream frames;

    public RelayConnection(TcpClient client, SslStream ssl, VaultFrameStream frames)
    {
        this.client = client;
        this.ssl = ssl;
        this.frames = frames;
    }

    /// <summary>The stream the paired client is spliced onto.</summary>
    public Stream Stream => ssl;

    /// <summary>Frames over the held connection.</summary>
    public VaultFrameStream Frames => frames;

    /// <summary>The relay certificate public key this connection actually presented.</summary>
    /// <remarks>Empty until set by an initializer. DialAsync sets it to the key actually seen
    /// during the handshake.</remarks>
    public string RelayPublicKeySpkiBase64 { get; init; } = string.Empty;

    /// <summary>
    /// Disposing the SslStream also closes the network stream, because it was created with
    /// leaveInnerStreamOpen false. The client is disposed after it regardless.
    /// </summary>
    public void Dispose()
    {
        try { ssl.Dispose(); } catch (ObjectDisposedException) { }
        client.Dispose();
    }
}

/// <summary>
/// A client's end of a rendezvous connection.
/// </summary>
/// <remarks>
/// Dials out, names a vault, and is refused unless the vault IS the one it
/// named. The name alone is nothing: the mailbox is operator-provided, so
/// trusting it for identity would hand every byte to whoever runs it.
/// </remarks>
public static class VaultRelayClient
{
    /// <summary>
    /// Dials a rendezvous and reads its challenge, leaving the connection
    /// open for the caller's next instruction.
    /// </summary>
    /// <remarks>
    /// Returns both, because an identity proof later must cover THIS
    /// connection's challenge — the register/connect messages carrying it
    /// are written afterwards, by a caller that has already learned who is
    /// dialling.
    /// </remarks>
    public static async Task<(RelayConnection Connection, byte[] Nonce)> DialAsync(
        string host,
        int port,
        string expectedRelayPublicKeySpkiBase64,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        var client = new TcpClient();
        SslStream? ssl = null;
        try
        {
            client.NoDelay = true;
            // Keepalive is armed BEFORE the connect: a peer whose network
            // dies says nothing, and a dead connection then holds its slot —
            // for a registration, a whole vault — until the OS timeout.
            ArmKeepAlive(client.Client);
            await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            string? observedPublicKey = null;
            ssl = new SslStream(
                client.GetStream(),
                leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, certificate, _, _) =>
                {
                    // A missing certificate or pin fails the handshake. Trust comes only from
                    // matching the pinned public key, never from the chain or the host name.
                    if (certificate is null || expectedRelayPublicKeySpkiBase64 is null) return false;
                    // Captured so the returned connection can report the key that really
                    // presented, not just the one expected.
                    observedPublicKey = VaultTransportIdentity.PublicKeySpkiOf(certificate);
                    return VaultTransportIdentity.SamePublicKey(
                        observedPublicKey, expectedRelayPublicKeySpkiBase64);
                });
            // TargetHost is a fixed label, because identity rests on the pin, not on a DNS name.
            await ssl.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions
                {
                    TargetHost = VaultRelayProtocol.TransportHostName,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    // The pin above both identifies and authenticates the endpoint.
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    ApplicationProtocols =
                    [
                        new SslApplicationProtocol(VaultRelayProtocol.ApplicationProtocol),
                    ],
                }, cancellationToken).ConfigureAwait(false);

            var frames = new VaultFrameStream(ssl);
            var challenge = await ReadOrFaultAsync(frames, cancellationToken)
                .ConfigureAwait(false);
            if (challenge.Type != RelayMessageTypes.Challenge)
                throw new VaultProtocolException(RelayFaultCodes.BadRequest,
                    $"The relay opened with '{challenge.Type}'.");
            var body = challenge.Read<RelayChallengeMessage>();
            // Any version other than 1 is refused before a nonce is handed back, so no proof is
            // ever signed for a protocol this code does not speak.
            if (body.ProtocolVersion != VaultRelayProtocol.Version)
                throw new VaultProtocolException(RelayFaultCodes.ProtocolMismatch,
                    $"That relay speaks version {body.ProtocolVersion}; this program speaks {VaultRelayProtocol.Version}.");
            return (
                new RelayConnection(client, ssl, frames)
                {
                    RelayPublicKeySpkiBase64 = observedPublicKey ?? string.Empty,
                },
                Convert.FromBase64String(body.NonceBase64));
        }
        catch
        {
            // Disposing here releases the socket on every failure after allocation, including a
            // handshake that was refused or cancelled.
            if (ssl is not null) await ssl.DisposeAsync().ConfigureAwait(false);
            client.Dispose();
            throw;
        }
    }

    /// <summary>Keepalive settings for a dialled socket.</summary>
    private static void ArmKeepAlive(Socket socket)
    {
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        // The TCP-level tuning can be unsupported on some platforms. The plain keepalive above
        // still stands without it. With these values a dead peer is found roughly 60s plus 5×10s
        // after the line goes idle.
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 60);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
        }
        catch (SocketException)
        {
            // Best-effort refinement.
        }
    }

    /// <summary>
    /// Holds a registered rendezvous, reporting each sender who starts a
    /// conversation and answering keepalive probes, until cancelled.
    /// </summary>
    public static async Task HoldOpenAsync(
        RelayConnection connection,
        byte[] nonce,
        VaultTransportIdentity identity,
        string vaultId,
        Func<RelayIncomingSenderMessage, CancellationToken, Task> onIncomingSender,
        CancellationToken cancellationToken = default,
        TimeSpan? silenceTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(onIncomingSender);
        await connection.Frames.WriteControlAsync(
            RelayMessageTypes.RegisterVault,
            new RelayRegisterVaultMessage(
                VaultRelayProtocol.Version,
                vaultId,
                identity.PublicKeySpkiBase64,
                RelayIdentityProof.Sign(identity.Certificate, nonce)),
            cancellationToken
        ).ConfigureAwait(false);
        var accepted = await ReadOrFaultAsync(connection.Frames, cancellationToken)
            .ConfigureAwait(false);
        if (accepted.Type != RelayMessageTypes.Registered)
            throw new VaultProtocolException(RelayFaultCodes.BadRequest,
                $"The relay answered registration with '{accepted.Type}'.");

        // The one wait in a listener that is neither spending anything nor
        // being spent — and therefore the one wait nothing else would ever
        // notice had closed. Silence past the timeout means the line is dead
        // (half-open, stuck, or simply no longer carrying anything), and
        // dying here is what makes the caller dial fresh. Cancellation keeps
        // its plain meaning: orderly shutdown is not silence.
        var silence = silenceTimeout ?? VaultRelayProtocol.ControlSilenceTimeout;
        while (!cancellationToken.IsCancellationRequested)
        {
            VaultFrame? frame;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // A fresh deadline for each read. Any frame, including a ping, restarts the
                // silence clock.
                deadline.CancelAfter(silence);
                try
                {
                    frame = await connection.Frames.ReadControlAsync(deadline.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new VaultProtocolException(RelayFaultCodes.LineSilent,
                        $"The rendezvous has said nothing for {(int)silence.TotalSeconds}s. "
                        + "The line is dead even if the socket says otherwise; redialling.");
                }
            }
            // A clean close from the relay ends holding quietly, unlike the dial path where it
            // counts as failure.
            if (frame is null) return;
            // Unrecognised frame types are ignored so the listener keeps running.
            switch (frame.Type)
            {
                case RelayMessageTypes.IncomingSender:
                    // The callback is awaited in the loop, so the next frame and any ping reply
                    // wait until it finishes. A slow handler can therefore trip the relay's own
                    // liveness checks.
                    await onIncomingSender(
                        frame.Read<RelayIncomingSenderMessage>(),
                        cancellationToken).ConfigureAwait(false);
                    break;
                case RelayMessageTypes.Ping:
                    await connection.Frames.WriteControlAsync(
                        RelayMessageTypes.Pong, new RelayProbe(), cancellationToken).ConfigureAwait(false);
                    break;
                case RelayMessageTypes.Fault:
                    var fault = frame.Read<RelayFaultMessage>();
                    throw new VaultProtocolException(fault.Code, fault.Reason);
            }
        }
    }

    /// <summary>
    /// Dials and presents a vault identity for one session (temporary or
    /// durable), ready for the encrypted pairing exchange on
    /// <see cref="RelayConnection.Frames"/>.
    /// </summary>
    public static async Task<RelayConnection> OpenSessionAsync(
        string host,
        int port,
        string expectedRelayPublicKeySpkiBase64,
        VaultTransportIdentity identity,
        string vaultId,
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        var (connection, nonce) = await DialAsync(
            host, port, expectedRelayPublicKeySpkiBase64, cancellationToken).ConfigureAwait(false);
        try
        {
            await connection.Frames.WriteControlAsync(
                RelayMessageTypes.OpenSession,
                new RelayOpenSessionMessage(
                    VaultRelayProtocol.Version,
                    vaultId,
                    sessionId,
                    RelayIdentityProof.Sign(identity.Certificate, nonce, sessionId)),
                cancellationToken
            ).ConfigureAwait(false);
            await ExpectSessionReadyAsync(connection.Frames, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // The connection is disposed on any failure before it is handed back. Once returned,
            // the caller owns it.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Dials and names a registered vault, ready for the caller's handshake.
    /// </summary>
    /// <remarks>
    /// The relay proves, by the certificate the caller pinned, that it is who
    /// the caller meant to reach.
    /// </remarks>
    public static async Task<RelayConnection> ConnectToVaultAsync(
        string host,
        int port,
        string expectedRelayPublicKeySpkiBase64,
        string vaultId,
        CancellationToken cancellationToken = default)
    {
        // The nonce is discarded: a client connecting to a vault presents no identity, relying
        // only on the relay pin.
        var (connection, _) = await DialAsync(
            host, port, expectedRelayPublicKeySpkiBase64, cancellationToken).ConfigureAwait(false);
        try
        {
            await connection.Frames.WriteControlAsync(
                RelayMessageTypes.ConnectToVault, new RelayConnectMessage(VaultRelayProtocol.Version, vaultId), cancellationToken)
                .ConfigureAwait(false);
            await ExpectSessionReadyAsync(connection.Frames, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private static async Task ExpectSessionReadyAsync(
        VaultFrameStream frames,
        CancellationToken cancellationToken)
    {
        var reply = await ReadOrFaultAsync(frames, cancellationToken).ConfigureAwait(false);
        if (reply.Type != RelayMessageTypes.SessionReady)
            throw new VaultProtocolException(RelayFaultCodes.BadRequest,
                $"The relay answered with '{reply.Type}' instead of putting the call through.");
    }

    /// <summary>An orderly close is itself a failure on an open line.</summary>
    private static async Task<VaultFrame> ReadOrFaultAsync(
        VaultFrameStream frames,
        CancellationToken cancellationToken)
    {
        var frame = await frames.ReadControlAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new VaultProtocolException(RelayFaultCodes.InternalError,
                "The relay closed the connection without answering.");
        // A relay-fault is raised as an exception carrying the relay's own code and reason, so
        // every caller of this helper sees refusals as failures.
        if (frame.Type == RelayMessageTypes.Fault)
        {
            var fault = frame.Read<RelayFaultMessage>();
            throw new VaultProtocolException(fault.Code, fault.Reason);
        }
        return frame;
    }
}
