// Stands in for the vault server, which this repository does not hold: a small working vault that
// serves the sender's side of the transfer protocol over mutual TLS, keeps what it is sent in its
// state folder and signs a receipt for each file it stores.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BraviRa.Protocol;

namespace BraviRa.Stubs;

public sealed class VaultStandIn : IDisposable
{
    private readonly string state;
    private readonly VaultTransportIdentity identity;
    private readonly ECDsa signingKey;
    private readonly ReceiptSigningIdentity signing;
    private readonly string vaultId;
    private readonly HashSet<string> approved;
    private readonly SendLimitMessage? limit;
    private readonly ConcurrentQueue<string> sayings;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stopping = new();

    private VaultStandIn(ILookup<string, string> options)
    {
        state = Path.GetFullPath(options["state"].LastOrDefault() ?? "vault-state");
        foreach (string folder in new[] { "store", "partial", "receipts", "previews" })
        {
            Directory.CreateDirectory(Path.Combine(state, folder));
        }
        identity = VaultTransportIdentity.OpenOrCreate(state, "bravira-vault");
        signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string keyPath = Path.Combine(state, "receipt-signing.pem");
        if (File.Exists(keyPath))
        {
            signingKey.ImportFromPem(File.ReadAllText(keyPath));
        }
        else
        {
            File.WriteAllText(keyPath, signingKey.ExportPkcs8PrivateKeyPem());
        }
        signing = ReceiptSignatureVerifier.CreateIdentity(signingKey.ExportSubjectPublicKeyInfo());
        vaultId = options["vault-id"].LastOrDefault() ?? "vault-" + identity.Fingerprint[..16];
        approved = options["approve"].ToHashSet(StringComparer.OrdinalIgnoreCase);
        limit = options["limit"].Select(value => new SendLimitMessage(long.Parse(value))).LastOrDefault();
        sayings = new ConcurrentQueue<string>(options["say"]);
        listener = new TcpListener(IPAddress.Loopback,
            int.Parse(options["port"].LastOrDefault() ?? VaultTransferProtocol.DefaultPort.ToString()));
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>The transport key a sender pins.</summary>
    public string PublicKeySpkiBase64 => identity.PublicKeySpkiBase64;

    /// <summary>Starts listening on 127.0.0.1 with the command line's options.</summary>
    public static VaultStandIn Start(string[] args)
    {
        ILookup<string, string> options = Options.Parse(args);
        VaultStandIn vault = new(options);
        vault.listener.Start();
        Console.WriteLine($"vault {vault.vaultId} listening on 127.0.0.1:{vault.Port}");
        Console.WriteLine($"pin (transport SPKI): {vault.PublicKeySpkiBase64}");
        _ = vault.AcceptAsync();
        if (options["relay"].LastOrDefault() is { } relay)
        {
            _ = vault.HoldRelayAsync(relay, options["relay-pin"].Last());
        }
        return vault;
    }

    /// <summary>Keeps a registration at the relay, dialling again whenever the held line ends or fails.</summary>
    private async Task HoldRelayAsync(string relay, string pin)
    {
        (string host, int port) = Options.Endpoint(relay);
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                (RelayConnection line, byte[] nonce) = await VaultRelayClient.DialAsync(host, port, pin, stopping.Token);
                using (line)
                {
                    await VaultRelayClient.HoldOpenAsync(line, nonce, identity, vaultId, (incoming, cancellationToken) =>
                    {
                        _ = ServeRelayedAsync(host, port, pin, incoming);
                        return Task.CompletedTask;
                    }, stopping.Token);
                }
            }
            catch (Exception exception) when (!stopping.IsCancellationRequested)
            {
                Console.WriteLine($"relay line: {exception.Message}");
            }
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }

    private async Task ServeRelayedAsync(string host, int port, string pin, RelayIncomingSenderMessage incoming)
    {
        try
        {
            using RelayConnection session = await VaultRelayClient.OpenSessionAsync(
                host, port, pin, identity, vaultId, incoming.SessionId, stopping.Token);
            Console.WriteLine($"sender {incoming.SenderAddress} through the relay, session {incoming.SessionId}");
            await ServeAsync(session.Stream);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Console.WriteLine($"relay session {incoming.SessionId}: {exception.Message}");
        }
    }

    private async Task AcceptAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client = await listener.AcceptTcpClientAsync(stopping.Token);
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    await ServeAsync(client.GetStream());
                }
            });
        }
    }

    /// <summary>One sender's session: TLS as server, hello, then its requests until bye or the end.</summary>
    private async Task ServeAsync(Stream transport)
    {
        CancellationToken cancellationToken = stopping.Token;
        try
        {
            // Any client certificate is accepted at the handshake: the device is that certificate.
            await using SslStream ssl = new(transport, leaveInnerStreamOpen: false, (_, _, _, _) => true);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = identity.Certificate,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, cancellationToken);
            string? device = ssl.RemoteCertificate is { } certificate
                ? VaultTransportIdentity.FingerprintOf(certificate)
                : null;
            VaultFrameStream frames = new(ssl);
            VaultFrame? first = await frames.ReadControlAsync(cancellationToken);
            if (first?.Type != VaultMessageTypes.Hello)
            {
                return;
            }
            HelloMessage hello = first.Read<HelloMessage>();
            if (hello.ProtocolVersion != VaultTransferProtocol.Version)
            {
                await frames.WriteControlAsync(VaultMessageTypes.Fault, new FaultMessage(VaultFaultCodes.ProtocolMismatch,
                    $"This vault speaks version {VaultTransferProtocol.Version}, not {hello.ProtocolVersion}."),
                    cancellationToken);
                return;
            }
            if (device is null || !approved.Contains(device))
            {
                Console.WriteLine($"device {device} waits for approval");
                await frames.WriteControlAsync(VaultMessageTypes.HelloAck, new HelloAckMessage(false, vaultId, "pending",
                    $"This device waits for approval at the vault ({device})."), cancellationToken);
                await frames.ReadControlAsync(cancellationToken); // bye, or the end
                return;
            }
            IReadOnlyList<string> sendFirst = Directory.EnumerateFiles(Path.Combine(state, "partial"))
                .Select(path => Encoding.UTF8.GetString(Base64Url.DecodeFromChars(Path.GetFileName(path))))
                .ToList();
            await frames.WriteControlAsync(VaultMessageTypes.HelloAck, new HelloAckMessage(true, vaultId, "approved",
                "Welcome to the vault.", signing, WantsQueueState: true, WantsQueueThumbnails: true, sendFirst, limit),
                cancellationToken);

            Dictionary<string, OfferMessage> offers = new(StringComparer.Ordinal);
            while (await frames.ReadControlAsync(cancellationToken) is { } frame && frame.Type != VaultMessageTypes.Bye)
            {
                switch (frame.Type)
                {
                    case VaultMessageTypes.QueueState:
                        await ReceiveQueueAsync(frames, frame.Read<QueueStateMessage>(), cancellationToken);
                        break;
                    case VaultMessageTypes.ChatUp:
                        await ExchangeNotesAsync(frames, frame.Read<ChatUpMessage>(), cancellationToken);
                        break;
                    case VaultMessageTypes.Offer:
                        OfferMessage offer = frame.Read<OfferMessage>();
                        offers[offer.ItemId] = offer;
                        await frames.WriteControlAsync(VaultMessageTypes.OfferAck, Answer(offer), cancellationToken);
                        break;
                    case VaultMessageTypes.Chunk:
                        ChunkMessage chunk = frame.Read<ChunkMessage>();
                        byte[] data = await frames.ReadChunkAsync(chunk, cancellationToken);
                        await using (FileStream partial = new(PartialPath(chunk.ItemId), FileMode.OpenOrCreate,
                            FileAccess.Write, FileShare.ReadWrite))
                        {
                            partial.Position = chunk.Offset;
                            await partial.WriteAsync(data, cancellationToken);
                        }
                        break;
                    case VaultMessageTypes.Complete:
                        await CompleteAsync(frames, offers[frame.Read<CompleteMessage>().ItemId], hello.DeviceId,
                            cancellationToken);
                        break;
                    default:
                        await frames.WriteControlAsync(VaultMessageTypes.Fault, new FaultMessage(VaultFaultCodes.BadRequest,
                            $"This vault does not take '{frame.Type}'."), cancellationToken);
                        return;
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Console.WriteLine($"session ended: {exception.Message}");
        }
    }

    private async Task ReceiveQueueAsync(
        VaultFrameStream frames,
        QueueStateMessage queue,
        CancellationToken cancellationToken)
    {
        foreach (QueuedItemMessage item in queue.Items)
        {
            Console.WriteLine($"queued: {item.OriginalFileName} ({item.Size} bytes)");
        }
        Console.WriteLine($"queue: {queue.Items.Count} items, {queue.TotalBytes} bytes");
        if (!queue.OffersThumbnails)
        {
            return;
        }
        await frames.WriteControlAsync(VaultMessageTypes.QueueThumbnailsWanted,
            new QueueThumbnailsWantedMessage(queue.Items.Select(item => item.ItemId).ToList()), cancellationToken);
        foreach (QueuedItemMessage _ in queue.Items)
        {
            VaultFrame frame = await frames.ReadControlAsync(cancellationToken)
                               ?? throw new EndOfStreamException("The sender left before its previews.");
            QueueThumbnailMessage thumb = frame.Read<QueueThumbnailMessage>();
            byte[]? preview = thumb.JpegBase64 is null ? null : Convert.FromBase64String(thumb.JpegBase64);
            if (preview is not null)
            {
                await File.WriteAllBytesAsync(Path.Combine(state, "previews", FileNameOf(thumb.ItemId) + ".jpg"),
                    preview, cancellationToken);
            }
            Console.WriteLine($"preview {thumb.ItemId}: " + (preview is null ? "none" : $"{preview.Length} bytes"));
        }
    }

    private async Task ExchangeNotesAsync(
        VaultFrameStream frames,
        ChatUpMessage up,
        CancellationToken cancellationToken)
    {
        foreach (ChatMessage note in up.Messages)
        {
            await File.AppendAllTextAsync(Path.Combine(state, "notes.log"),
                $"{note.WrittenUtc:O} {note.Text}{Environment.NewLine}", cancellationToken);
            Console.WriteLine($"note: {note.Text}");
        }
        List<ChatMessage> down = new();
        while (sayings.TryDequeue(out string? text))
        {
            down.Add(new ChatMessage(Guid.NewGuid().ToString("N"), true, text, DateTimeOffset.UtcNow));
        }
        await frames.WriteControlAsync(VaultMessageTypes.ChatDown, new ChatDownMessage(down), cancellationToken);
    }

    /// <summary>AlreadyProtected for a file it stores; otherwise Accept from what its partial upload holds.</summary>
    private OfferAckMessage Answer(OfferMessage offer)
    {
        string receiptPath = ReceiptPath(offer.Sha256);
        if (File.Exists(receiptPath))
        {
            string json = File.ReadAllText(receiptPath);
            if (JsonSerializer.Deserialize<VaultReceipt>(json, JsonSerializerOptions.Web)!.Size == offer.Size)
            {
                return new OfferAckMessage(offer.ItemId, false, true, offer.Size, json,
                    "The vault already holds this file.");
            }
        }
        FileInfo partial = new(PartialPath(offer.ItemId));
        long held = partial.Exists ? partial.Length : 0;
        return new OfferAckMessage(offer.ItemId, true, false, held, null, $"Send from byte {held}.");
    }

    private async Task CompleteAsync(
        VaultFrameStream frames,
        OfferMessage offer,
        string deviceId,
        CancellationToken cancellationToken)
    {
        string partial = PartialPath(offer.ItemId);
        long size;
        string sha256;
        await using (FileStream stream = new(partial, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
        {
            size = stream.Length;
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
        }
        if (size != offer.Size || !string.Equals(sha256, offer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial);
            Console.WriteLine($"refused {offer.OriginalFileName}: its bytes do not match the offer");
            await frames.WriteControlAsync(VaultMessageTypes.Rejected, new RejectedMessage(offer.ItemId,
                VaultFaultCodes.VerificationFailed, "The received bytes do not match the offer."), cancellationToken);
            return;
        }
        string stored = Path.Combine(offer.RelativeFolder, offer.OriginalFileName).Replace('\\', '/');
        string target = Path.Combine(state, "store", stored);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(partial, target, overwrite: true);

        DateTimeOffset now = DateTimeOffset.UtcNow;
        VaultReceipt receipt = new(ReceiptSigning.CurrentVersion, Guid.NewGuid().ToString("N"), vaultId,
            offer.ItemId, deviceId, size, sha256, stored, now, now, signing.Algorithm, signing.KeyId);
        byte[] signature = signingKey.SignData(ReceiptSignatureVerifier.CreateCanonicalBytes(receipt),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        string json = JsonSerializer.Serialize(receipt with { SignatureBase64 = Convert.ToBase64String(signature) },
            JsonSerializerOptions.Web);
        await File.WriteAllTextAsync(ReceiptPath(sha256), json, cancellationToken);
        Console.WriteLine($"stored {stored} ({size} bytes), receipt {receipt.ReceiptId}");
        await frames.WriteControlAsync(VaultMessageTypes.Receipt, new ReceiptMessage(offer.ItemId, json), cancellationToken);
    }

    private string PartialPath(string itemId) => Path.Combine(state, "partial", FileNameOf(itemId));

    private string ReceiptPath(string sha256) => Path.Combine(state, "receipts", sha256.ToLowerInvariant() + ".json");

    private static string FileNameOf(string itemId) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(itemId));

    public void Dispose()
    {
        stopping.Cancel();
        listener.Stop();
    }
}
