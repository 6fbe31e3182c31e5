using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BraviRa.Protocol;

/// <summary>What happened to a transfer after its receipt flow.</summary>
/// <param name="Protected">The Vault holds the file and has signed a receipt for it.</param>
/// <param name="AlreadyProtected">Nothing was sent: the Vault already holds that exact file.</param>
/// <param name="ResumedFromOffset">Bytes the Vault already had of this file from an interrupted send — 0 on a fresh transfer.</param>
public sealed record VaultSendOutcome(
    bool Protected,
    bool AlreadyProtected,
    string? ReceiptJson,
    string Message,
    long ResumedFromOffset = 0);

/// <summary>The Vault's answer to the opening hello.</summary>
/// <param name="ReceiptSigning">The Vault's receipt-signing identity, when it offered one.</param>
/// <param name="SendLimit">The send limit the Vault announced, when it sent one.</param>
public sealed record VaultHandshakeResult(
    bool Accepted,
    string VaultId,
    string DeviceState,
    string ServerPublicKeySpkiBase64,
    string Message,
    ReceiptSigningIdentity? ReceiptSigning = null,
    bool WantsQueueState = false,
    bool WantsQueueThumbnails = false,
    IReadOnlyList<string>? SendFirst = null,
    SendLimitMessage? SendLimit = null);

/// <summary>
/// A live, mutually authenticated session with one Vault. Open it in a using block and
/// send any number of files over it; disposing closes the connection cleanly.
/// </summary>
public sealed partial class VaultSenderConnection : IAsyncDisposable
{
    /// <summary>
    /// Disposed after the frame stream in DisposeAsync: the TcpClient from ConnectAsync, or the
    /// caller's owner from ConnectOverAsync; null when there is none.
    /// </summary>
    private readonly IDisposable? _owner;
    private readonly SslStream _ssl;
    private readonly VaultFrameStream _frames;

    /// <summary>The pace (bytes per second) read before each chunk, so the user's limit change lands mid-file; 0 is unlimited.</summary>
    private Func<long>? _bytesPerSecond;

    /// <summary>
    /// Only EstablishAsync builds an instance, and only after the hello has been answered with a
    /// hello-ack, so every live connection carries a Handshake.
    /// </summary>
    private VaultSenderConnection(IDisposable? owner, SslStream ssl, VaultFrameStream frames, VaultHandshakeResult handshake)
    {
        _owner = owner;
        _ssl = ssl;
        _frames = frames;
        Handshake = handshake;
    }

    public VaultHandshakeResult Handshake { get; }

    /// <summary>
    /// Connects to a BraviRa Vault: TCP, mutual TLS pinning the Vault's
    /// public key, then the hello handshake.
    /// </summary>
    /// <param name="expectedVaultPublicKeySpkiBase64">The key this sender heard announced for that Vault, when known; null accepts any key the Vault presents.</param>
    public static async Task<VaultSenderConnection> ConnectAsync(
        string host,
        int port,
        VaultTransportIdentity identity,
        string? expectedVaultPublicKeySpkiBase64,
        HelloMessage hello,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(hello);

        // Created outside the try so the catch can always dispose it. On success, ownership passes
        // to the connection, which disposes it in DisposeAsync.
        TcpClient client = new();
        try
        {
            await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            // The client is passed as the owner, so a failure inside EstablishAsync has already
            // disposed it; the Dispose call in the catch below then repeats a disposal.
            return await EstablishAsync(
                    client.GetStream(), client, identity, expectedVaultPublicKeySpkiBase64, hello, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Opens a session over an already-established transport rather than a direct socket.</summary>
    public static Task<VaultSenderConnection> ConnectOverAsync(
        Stream transport,
        IDisposable owner,
        VaultTransportIdentity identity,
        string? expectedVaultPublicKeySpkiBase64,
        HelloMessage hello,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(hello);
        // Ownership of owner moves in here: if the handshake fails, EstablishAsync disposes it
        // before rethrowing, so the caller must not use it after a throw.
        return EstablishAsync(
            transport, owner, identity, expectedVaultPublicKeySpkiBase64, hello, cancellationToken);
    }

    private static async Task<VaultSenderConnection> EstablishAsync(
        Stream transport,
        IDisposable? owner,
        VaultTransportIdentity identity,
        string? expectedVaultPublicKeySpkiBase64,
        HelloMessage hello,
        CancellationToken cancellationToken)
    {
        SslStream? ssl = null;
        try
        {
            // Captured by the callback during the TLS handshake and read after it, so the result
            // reports the key actually presented even when no expected key was given.
            string? observedServerKey = null;
            ssl = new SslStream(transport, leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, certificate, _, _) =>
                {
                    if (certificate is null)
                    {
                        // With no server certificate there is no key to pin, so the handshake is
                        // refused even when no expected key was supplied.
                        return false;
                    }
                    observedServerKey = VaultTransportIdentity.PublicKeySpkiOf(certificate);
                    // The key the desktop heard announced is what a genuine Vault presents —
                    // don't dial on an impostor.
                    return expectedVaultPublicKeySpkiBase64 is null
                        || VaultTransportIdentity.SamePublicKey(observedServerKey, expectedVaultPublicKeySpkiBase64);
                });

            // The fixed TargetHost only sets SNI and name matching. Because the callback above
            // replaces default validation, trust rests on the key comparison, not the host name.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = VaultTransferProtocol.TransportHostName,
                ClientCertificates = new X509CertificateCollection { identity.Certificate },
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                // Authentication is by pinned public key, not a revocation graph.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, cancellationToken).ConfigureAwait(false);

            // Created only after TLS succeeds, so no frame ever crosses the transport unencrypted.
            VaultFrameStream frames = new(ssl);
            await frames.WriteControlAsync(VaultMessageTypes.Hello, hello, cancellationToken).ConfigureAwait(false);
            VaultFrame answer = await frames.ReadControlAsync(cancellationToken).ConfigureAwait(false)
                                ?? throw new VaultProtocolException(
                                    VaultFaultCodes.InternalError,
                                    "The Vault closed the connection without answering.");

            // A fault is checked first so that the Vault's own code and reason reach the caller,
            // rather than a generic unexpected-type error.
            if (answer.Type == VaultMessageTypes.Fault)
            {
                var fault = answer.Read<FaultMessage>();
                throw new VaultProtocolException(fault.Code, fault.Reason);
            }
            if (answer.Type != VaultMessageTypes.HelloAck)
            {
                throw new VaultProtocolException(
                    VaultFaultCodes.BadRequest,
                    $"The Vault answered hello with '{answer.Type}'.");
            }

            HelloAckMessage ack = answer.Read<HelloAckMessage>();
            VaultHandshakeResult handshake = new(
                ack.Accepted,
                ack.VaultId,
                ack.DeviceState,
                ServerPublicKeySpkiBase64: observedServerKey ?? string.Empty,
                ack.Message,
                ack.ReceiptSigning,
                ack.WantsQueueState,
                ack.WantsQueueThumbnails,
                ack.SendFirst,
                ack.SendLimit);
            // A refused hello (Accepted false) still returns a connection. The send and queue
            // methods check Handshake.Accepted and turn into no-ops or refusals.
            return new VaultSenderConnection(owner, ssl, frames, handshake);
        }
        catch
        {
            if (ssl is not null)
            {
                // Disposing the SslStream also closes the transport, because leaveInnerStreamOpen
                // is false. The owner is disposed separately because it may hold more than the
                // stream.
                await ssl.DisposeAsync().ConfigureAwait(false);
            }
            owner?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reports the desktop's whole outgoing queue, in the send order it will follow —
    /// one-way, no reply expected, and without thumbnails.
    /// </summary>
    public Task ReportQueueAsync(
        IReadOnlyList<QueuedItemMessage> waiting,
        CancellationToken cancellationToken = default)
        => ReportQueueAsync(waiting, thumbnails: null, laneId: null, cancellationToken);

    /// <summary>
    /// Reports the queue, offering previews: after the report goes
    /// out (when the Vault wants them), the Vault asks back for the items its incoming queue
    /// shows and <paramref name="thumbnails"/> supplies each requested one's preview — null when
    /// the desktop holds none. <paramref name="laneId"/> names the lane being reported.
    /// </summary>
    public async Task ReportQueueAsync(
        IReadOnlyList<QueuedItemMessage> waiting,
        Func<string, byte[]?>? thumbnails,
        string? laneId,
        CancellationToken cancellationToken = default)
    {
        // Nothing goes out unless the Vault both accepted the hello and asked for queue state, so
        // an older or refusing Vault never sees an unexpected frame.
        if (!Handshake.Accepted || !Handshake.WantsQueueState)
        {
            return;
        }
        // Previews are offered only when the caller can supply them and the Vault asked for them.
        // The offering flag in the message tells the Vault whether to expect a thumbnails request.
        bool offering = thumbnails is not null && Handshake.WantsQueueThumbnails;
        try
        {
            await _frames.WriteControlAsync(
                VaultMessageTypes.QueueState,
                new QueueStateMessage(waiting, waiting.Sum(item => item.Size), offering, laneId),
                cancellationToken).ConfigureAwait(false);
            if (!offering)
            {
                return;
            }
            VaultFrame? wanted = await _frames.ReadControlAsync(cancellationToken).ConfigureAwait(false);
            if (wanted is null || wanted.Type != VaultMessageTypes.QueueThumbnailsWanted)
            {
                throw new VaultProtocolException(
                    VaultFaultCodes.BadRequest,
                    $"The Vault answered the queue report with '{wanted?.Type ?? "nothing"}'.");
            }
            QueueThumbnailsWantedMessage request = wanted.Read<QueueThumbnailsWantedMessage>();
            // Ordinal comparison, so item IDs match only byte-for-byte; the Vault may ask for
            // items that are no longer in this list.
            HashSet<string> holding = waiting.Select(item => item.ItemId).ToHashSet(StringComparer.Ordinal);
            foreach (string itemId in request.ItemIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!holding.Contains(itemId))
                {
                    continue; // already left the queue — nothing to send back
                }
                byte[]? data;
                try
                {
                    // A throwing supplier is treated like a missing preview, so one bad thumbnail
                    // cannot abort the rest of the replies.
                    data = thumbnails!(itemId);
                }
                catch
                {
                    data = null;
                }
                // 163840 bytes is 160 KiB. Above it, a reply still goes out, with null data, so
                // the Vault gets an answer for every ID it asked for that is still queued.
                if (data is not null && data.Length > 163840)
                {
                    data = null; // the Vault would discard an oversized preview anyway
                }
                await _frames.WriteControlAsync(
                    VaultMessageTypes.QueueThumbnail,
                    new QueueThumbnailMessage(itemId, data is null ? null : Convert.ToBase64String(data)),
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it; every other failure is swallowed
            // below.
            throw;
        }
        catch
        {
            // The queue still drives entirely from its own log — thumbnails are extra.
        }
    }

    /// <summary>
    /// Message exchange inside this file session: carries local notes up
    /// to the Vault and brings the Vault's notes back. Best-effort — any failure
    /// yields no notes.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> ExchangeMessagesAsync(
        IReadOnlyList<ChatMessage> outgoing,
        CancellationToken cancellationToken = default)
    {
        if (!Handshake.Accepted)
        {
            return Array.Empty<ChatMessage>();
        }
        try
        {
            // One request/reply pair on the shared frame stream. A reply of any other type is
            // dropped rather than read as something else.
            await _frames.WriteControlAsync(VaultMessageTypes.ChatUp, new ChatUpMessage(outgoing), cancellationToken)
                .ConfigureAwait(false);
            VaultFrame? answer = await _frames.ReadControlAsync(cancellationToken).ConfigureAwait(false);
            if (answer is null || answer.Type != VaultMessageTypes.ChatDown)
            {
                return Array.Empty<ChatMessage>();
            }
            return answer.Read<ChatDownMessage>().Messages;
        }
        catch
        {
            return Array.Empty<ChatMessage>();
        }
    }

    /// <summary>
    /// Sends one file and drives it to a held receipt or a typed rejection. Files may be
    /// any number of GiB — nothing is buffered beyond one chunk at a time.
    /// </summary>
    /// <param name="itemId">Idempotency key; retry with the same value after a network drop.</param>
    /// <param name="category">The record category when known this side.</param>
    public Task<VaultSendOutcome> SendFileAsync(
        string itemId,
        string filePath,
        string originalFileName,
        string relativeFolder,
        string? category = null,
        CancellationToken cancellationToken = default)
        => SendFileAsync(itemId, filePath, originalFileName, relativeFolder, category, null, cancellationToken);

    /// <param name="bytesPerSecond">The limit in bytes per second, read before each chunk so a change lands mid-file; null or 0 sends unlimited.</param>
    public async Task<VaultSendOutcome> SendFileAsync(
        string itemId,
        string filePath,
        string originalFileName,
        string relativeFolder,
        string? category,
        Func<long>? bytesPerSecond,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Stored on the instance and read before each chunk by StreamContentAsync, so each
        // SendFileAsync call replaces the previous limit.
        _bytesPerSecond = bytesPerSecond;

        if (!Handshake.Accepted)
        {
            // The refusal reuses the hello's message, and no file is opened.
            return new VaultSendOutcome(false, false, null, Handshake.Message);
        }

        FileInfo info = new(filePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The file to send does not exist.", filePath);
        }

        // The whole file is hashed before the offer, so the Vault can spot an identical file it
        // already holds. This costs one full read before any bytes are sent.
        string fileHashSha256 = await HashAsync(filePath, cancellationToken).ConfigureAwait(false);
        OfferMessage offer = new(
            itemId,
            originalFileName,
            relativeFolder,
            info.Length,
            fileHashSha256,
            info.LastWriteTimeUtc,
            category);
        await _frames.WriteControlAsync(VaultMessageTypes.Offer, offer, cancellationToken).ConfigureAwait(false);

        VaultFrame answer = await ReadOrFaultAsync(cancellationToken).ConfigureAwait(false);
        if (answer.Type != VaultMessageTypes.OfferAck)
        {
            throw new VaultProtocolException(
                VaultFaultCodes.BadRequest,
                $"The Vault answered an offer with '{answer.Type}'.");
        }

        OfferAckMessage ack = answer.Read<OfferAckMessage>();
        if (ack.AlreadyProtected)
        {
            // ResumedFromOffset is set to the full size here: nothing is streamed because the
            // Vault already had every byte.
            return new VaultSendOutcome(true, true, ack.ReceiptJson, ack.Message, offer.Size);
        }
        if (!ack.Accept)
        {
            return new VaultSendOutcome(false, false, null, ack.Message);
        }

        // Streaming begins at the Vault's resume offset, so bytes already held are not sent again.
        await StreamContentAsync(itemId, filePath, info.Length, ack.ResumeOffset, cancellationToken)
            .ConfigureAwait(false);

        // Sent only after the last chunk; the Vault answers with a receipt, a rejection, or a
        // fault, which ReadOrFaultAsync raises as an exception.
        await _frames.WriteControlAsync(VaultMessageTypes.Complete, new CompleteMessage(itemId), cancellationToken)
            .ConfigureAwait(false);
        VaultFrame final = await ReadOrFaultAsync(cancellationToken).ConfigureAwait(false);
        if (final.Type == VaultMessageTypes.Receipt)
        {
            ReceiptMessage receipt = final.Read<ReceiptMessage>();
            return new VaultSendOutcome(true, false, receipt.ReceiptJson, "Protected by the Vault.",
                ack.ResumeOffset);
        }
        if (final.Type == VaultMessageTypes.Rejected)
        {
            RejectedMessage rejected = final.Read<RejectedMessage>();
            return new VaultSendOutcome(false, false, null, rejected.Reason, ack.ResumeOffset);
        }
        throw new VaultProtocolException(
            VaultFaultCodes.BadRequest,
            $"The Vault ended a transfer with '{final.Type}'.");
    }

    /// <summary>Says goodbye; safe to call once before disposal.</summary>
    public async Task ByeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Only I/O failures are swallowed, since the peer may already have gone; cancellation
            // and other errors still propagate.
            await _frames.WriteControlAsync(VaultMessageTypes.Bye, new ByeMessage(), cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
    }
}
