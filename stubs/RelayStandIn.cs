// Stands in for the relay server, which this repository does not hold: a small working relay that
// registers vaults proving their transport key, announces each sender to its vault's held line,
// and splices the sender's and the vault's connections of a session together.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using BraviRa.Protocol;

namespace BraviRa.Stubs;

public sealed class RelayStandIn : IDisposable
{
    /// <summary>A sender waiting for its vault to open the session.</summary>
    private sealed record Waiting(string VaultId, SslStream Sender, VaultFrameStream Frames, TaskCompletionSource Done);

    private readonly VaultTransportIdentity identity;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stopping = new();
    /// <summary>Each vault id with the key it first registered under; kept after its link closes.</summary>
    private readonly ConcurrentDictionary<string, string> registrations = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, VaultFrameStream> links = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Waiting> waiting = new(StringComparer.Ordinal);

    private RelayStandIn(ILookup<string, string> options)
    {
        identity = VaultTransportIdentity.OpenOrCreate(options["state"].LastOrDefault() ?? "relay-state", "bravira-relay");
        listener = new TcpListener(IPAddress.Loopback,
            int.Parse(options["port"].LastOrDefault() ?? VaultRelayProtocol.DefaultPort.ToString()));
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>The key that vaults and senders pin.</summary>
    public string PublicKeySpkiBase64 => identity.PublicKeySpkiBase64;

    /// <summary>Starts listening on 127.0.0.1 with the command line's options.</summary>
    public static RelayStandIn Start(string[] args)
    {
        RelayStandIn relay = new(Options.Parse(args));
        relay.listener.Start();
        Console.WriteLine($"relay listening on 127.0.0.1:{relay.Port}");
        Console.WriteLine($"pin (transport SPKI): {relay.PublicKeySpkiBase64}");
        _ = relay.AcceptAsync();
        return relay;
    }

    private async Task AcceptAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client = await listener.AcceptTcpClientAsync(stopping.Token);
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>A challenge to every connection; then its first frame decides what it is.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        CancellationToken cancellationToken = stopping.Token;
        using (client)
        {
            try
            {
                await using SslStream ssl = new(client.GetStream(), leaveInnerStreamOpen: false);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = identity.Certificate,
                    ApplicationProtocols = [new SslApplicationProtocol(VaultRelayProtocol.ApplicationProtocol)],
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                }, cancellationToken);
                VaultFrameStream frames = new(ssl);
                byte[] nonce = RelayIdentityProof.CreateNonce();
                await frames.WriteControlAsync(RelayMessageTypes.Challenge, new RelayChallengeMessage(
                    VaultRelayProtocol.Version, Convert.ToBase64String(nonce), DateTimeOffset.UtcNow), cancellationToken);
                VaultFrame? first = await frames.ReadControlAsync(cancellationToken);
                RelayFaultMessage? fault = first?.Type switch
                {
                    null => null,
                    RelayMessageTypes.RegisterVault => await HoldLinkAsync(frames, nonce, first.Read<RelayRegisterVaultMessage>()),
                    RelayMessageTypes.ConnectToVault => await ConnectAsync(ssl, frames, first.Read<RelayConnectMessage>(),
                        client.Client.RemoteEndPoint?.ToString() ?? string.Empty),
                    RelayMessageTypes.OpenSession => await OpenSessionAsync(ssl, frames, nonce, first.Read<RelayOpenSessionMessage>()),
                    _ => new RelayFaultMessage(RelayFaultCodes.BadRequest, $"The relay does not take '{first.Type}'."),
                };
                if (fault is not null)
                {
                    Console.WriteLine($"refused: {fault.Code}: {fault.Reason}");
                    await frames.WriteControlAsync(RelayMessageTypes.Fault, fault, cancellationToken);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Console.WriteLine($"connection ended: {exception.Message}");
            }
        }
    }

    /// <summary>Registers a vault, then holds its link: pings it, and drops it when it goes quiet.</summary>
    private async Task<RelayFaultMessage?> HoldLinkAsync(VaultFrameStream frames, byte[] nonce, RelayRegisterVaultMessage register)
    {
        if (register.ProtocolVersion != VaultRelayProtocol.Version)
        {
            return new RelayFaultMessage(RelayFaultCodes.ProtocolMismatch,
                $"This relay speaks version {VaultRelayProtocol.Version}, not {register.ProtocolVersion}.");
        }
        if (!Verifies(register.PublicKeySpkiBase64, nonce, string.Empty, register.SignatureBase64))
        {
            return new RelayFaultMessage(RelayFaultCodes.BadSignature, "The registration's signature does not verify.");
        }
        if (registrations.GetOrAdd(register.VaultId, register.PublicKeySpkiBase64) != register.PublicKeySpkiBase64)
        {
            return new RelayFaultMessage(RelayFaultCodes.IdentityConflict,
                $"Vault {register.VaultId} is registered here under another key.");
        }
        links[register.VaultId] = frames;
        Console.WriteLine($"registered vault {register.VaultId}");
        using CancellationTokenSource closing = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        try
        {
            await frames.WriteControlAsync(RelayMessageTypes.Registered,
                new RelayRegisteredMessage(register.VaultId, "Registered."), closing.Token);
            _ = PingAsync(frames, closing.Token);
            while (true)
            {
                using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
                idle.CancelAfter(VaultRelayProtocol.ControlIdleTimeout);
                if (await frames.ReadControlAsync(idle.Token) is null)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
        {
            Console.WriteLine($"dropped vault {register.VaultId}: nothing from it for {VaultRelayProtocol.ControlIdleTimeout}");
        }
        finally
        {
            closing.Cancel();
            links.TryRemove(KeyValuePair.Create(register.VaultId, frames));
            Console.WriteLine($"vault {register.VaultId} left");
        }
        return null;
    }

    private static async Task PingAsync(VaultFrameStream frames, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await Task.Delay(VaultRelayProtocol.ControlPingInterval, cancellationToken);
                await frames.WriteControlAsync(RelayMessageTypes.Ping, new RelayProbe(), cancellationToken);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException)
        {
        }
    }

    /// <summary>A sender: announced to its vault's link, then held until the vault opens the session.</summary>
    private async Task<RelayFaultMessage?> ConnectAsync(
        SslStream ssl,
        VaultFrameStream frames,
        RelayConnectMessage connect,
        string senderAddress)
    {
        if (!registrations.ContainsKey(connect.VaultId))
        {
            return new RelayFaultMessage(RelayFaultCodes.UnknownVault, $"No vault {connect.VaultId} has registered here.");
        }
        if (!links.TryGetValue(connect.VaultId, out VaultFrameStream? link))
        {
            return new RelayFaultMessage(RelayFaultCodes.VaultOffline, $"Vault {connect.VaultId} is not online.");
        }
        string sessionId = Guid.NewGuid().ToString("N");
        Waiting session = new(connect.VaultId, ssl, frames,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        waiting[sessionId] = session;
        await link.WriteControlAsync(RelayMessageTypes.IncomingSender,
            new RelayIncomingSenderMessage(sessionId, senderAddress), stopping.Token);
        Console.WriteLine($"announced sender {senderAddress} to vault {connect.VaultId}, session {sessionId}");
        Task timeout = Task.Delay(VaultRelayProtocol.SessionOpenTimeout, stopping.Token);
        if (await Task.WhenAny(session.Done.Task, timeout) == timeout && waiting.TryRemove(sessionId, out _))
        {
            return new RelayFaultMessage(RelayFaultCodes.Timeout, $"Vault {connect.VaultId} did not open the session.");
        }
        await session.Done.Task;
        return null;
    }

    /// <summary>A vault opening an announced session: both get session-ready, then the streams are spliced.</summary>
    private async Task<RelayFaultMessage?> OpenSessionAsync(
        SslStream ssl,
        VaultFrameStream frames,
        byte[] nonce,
        RelayOpenSessionMessage open)
    {
        if (!waiting.TryGetValue(open.SessionId, out Waiting? session))
        {
            return new RelayFaultMessage(RelayFaultCodes.BadRequest, "No sender waits for that session.");
        }
        if (!Verifies(registrations[session.VaultId], nonce, open.SessionId, open.SignatureBase64))
        {
            return new RelayFaultMessage(RelayFaultCodes.BadSignature, "The session's signature does not verify.");
        }
        if (!waiting.TryRemove(open.SessionId, out _))
        {
            return new RelayFaultMessage(RelayFaultCodes.BadRequest, "That session is no longer waiting.");
        }
        try
        {
            RelaySessionReadyMessage ready = new(open.SessionId, "The session is open.");
            await frames.WriteControlAsync(RelayMessageTypes.SessionReady, ready, stopping.Token);
            await session.Frames.WriteControlAsync(RelayMessageTypes.SessionReady, ready, stopping.Token);
            Console.WriteLine($"session {open.SessionId} open to vault {session.VaultId}");
            await Task.WhenAny(
                ssl.CopyToAsync(session.Sender, VaultRelayProtocol.PipeBufferBytes, stopping.Token),
                session.Sender.CopyToAsync(ssl, VaultRelayProtocol.PipeBufferBytes, stopping.Token));
            Console.WriteLine($"session {open.SessionId} ended");
        }
        finally
        {
            session.Done.TrySetResult();
        }
        return null;
    }

    /// <summary>Whether the signature is the key's over nonce, 0x1F, context (P1363, as RelayIdentityProof signs).</summary>
    private static bool Verifies(string publicKeySpkiBase64, byte[] nonce, string context, string signatureBase64)
    {
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            return key.VerifyData(RelayIdentityProof.BytesToSign(nonce, context),
                Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        stopping.Cancel();
        listener.Stop();
    }
}
