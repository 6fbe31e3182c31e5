// The library's example: a sender that connects to a vault, directly or through a relay, reports
// its queue with previews, exchanges notes, sends each file to a receipt and checks that receipt.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviRa.Protocol;

// Reads the command line into named options and file paths, then opens or creates this device's
// transport identity and connects to the vault, through a relay when one is named and directly
// otherwise. Over that one connection the calls run in a fixed order: report the queue, exchange
// notes, send each file, then say bye. Any exception, including a missing required option, ends
// the run with exit code 1 and its fault code or type name; a completed run returns 0.
Dictionary<string, string> options = new();
List<string> files = new();
for (int i = 0; i < args.Length; i++)
{
    // Each "--name" takes the next argument as its value, so "--say hi a.jpg" gives say=hi and one
    // file; a repeated name keeps its last value.
    if (args[i].StartsWith("--", StringComparison.Ordinal))
    {
        options[args[i][2..]] = args[++i];
    }
    else
    {
        // Paths are made absolute because the item id hashes the path, so the same file named from
        // different working folders still gets one id.
        files.Add(Path.GetFullPath(args[i]));
    }
}

try
{
    using VaultTransportIdentity identity =
        VaultTransportIdentity.OpenOrCreate(options.GetValueOrDefault("state", "sender-state"), "bravira-sender");
    Console.WriteLine($"device fingerprint: {identity.Fingerprint}");
    HelloMessage hello = new(VaultTransferProtocol.Version, identity.Fingerprint);
    string? pin = options.GetValueOrDefault("pin");

    VaultSenderConnection vault;
    // The relay route also needs "relay-pin" and "vault-id"; a missing one throws
    // KeyNotFoundException, which reaches the catch below and exits with 1.
    if (options.TryGetValue("relay", out string? relay))
    {
        RelayConnection connection = await VaultRelayClient.ConnectToVaultAsync(
            Host(relay), Port(relay), options["relay-pin"], options["vault-id"]);
        vault = await VaultSenderConnection.ConnectOverAsync(connection.Stream, connection, identity, pin, hello);
    }
    else
    {
        vault = await VaultSenderConnection.ConnectAsync(
            Host(options["vault"]), Port(options["vault"]), identity, pin, hello);
    }
    // The connection is disposed both after bye and when any step throws.
    await using (vault)
    {
        VaultHandshakeResult handshake = vault.Handshake;
        Console.WriteLine($"accepted: {handshake.Accepted}, device state: {handshake.DeviceState}, "
            + $"vault: {handshake.VaultId}; {handshake.Message}");

        // The same file keeps the same item id, so a run after a drop resumes it.
        Dictionary<string, string> byItem = files.ToDictionary(path => Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{path}|{new FileInfo(path).Length}|{File.GetLastWriteTimeUtc(path).Ticks}"))));
        // The same path given twice hashes to the same id, so building byItem above throws and the
        // run exits with 1. Previews are read only for ".jpg" files, matched without regard to
        // case; every other item gets null.
        await vault.ReportQueueAsync(
            byItem.Select(pair => new QueuedItemMessage(pair.Key, Path.GetFileName(pair.Value),
                new FileInfo(pair.Value).Length)).ToList(),
            itemId => Path.GetExtension(byItem[itemId]).Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                ? File.ReadAllBytes(byItem[itemId])
                : null,
            laneId: null);

        // With no --say the list is empty, but the exchange still runs, so notes waiting at the
        // vault are still printed.
        ChatMessage[] outgoing = options.TryGetValue("say", out string? say)
            ? [new ChatMessage(Guid.NewGuid().ToString("N"), false, say, DateTimeOffset.UtcNow)]
            : [];
        foreach (ChatMessage note in await vault.ExchangeMessagesAsync(outgoing))
        {
            Console.WriteLine($"note from the vault: {note.Text}");
        }

        // SendFirst defaults to null when the vault omits it, which means no item is sent early.
        IReadOnlyList<string> sendFirst = handshake.SendFirst ?? [];
        // pace stays null when the vault sent no limit; otherwise it returns that fixed figure on
        // every call.
        Func<long>? pace = handshake.SendLimit is { } limit ? () => limit.BytesPerSecond : null;
        // OrderBy is stable: with files a, b, c and SendFirst [c], the order is c, a, b.
        foreach ((string itemId, string path) in byItem.OrderBy(pair => sendFirst.Contains(pair.Key) ? 0 : 1))
        {
            VaultSendOutcome outcome = await vault.SendFileAsync(
                itemId, path, Path.GetFileName(path), relativeFolder: "", category: null, pace);
            Console.WriteLine($"{Path.GetFileName(path)}: " + (outcome.AlreadyProtected ? "already protected"
                : outcome.Protected ? $"protected (resumed from byte {outcome.ResumedFromOffset})"
                : $"refused: {outcome.Message}"));
            if (outcome.ReceiptJson is not null)
            {
                VaultReceipt receipt = JsonSerializer.Deserialize<VaultReceipt>(
                    outcome.ReceiptJson, JsonSerializerOptions.Web)!;
                // Without a receipt-signing identity from the handshake, every receipt is reported
                // as not verifying.
                bool verifies = handshake.ReceiptSigning is not null
                    && ReceiptSignatureVerifier.Verify(receipt, handshake.ReceiptSigning);
                Console.WriteLine($"  receipt {receipt.ReceiptId}: " + (verifies ? "verifies" : "does NOT verify"));
            }
        }
        await vault.ByeAsync();
    }
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(
        $"failed: {(exception as VaultProtocolException)?.Code ?? exception.GetType().Name}: {exception.Message}");
    return 1;
}

static string Host(string endpoint) => endpoint[..endpoint.LastIndexOf(':')];

// A port that is not a number makes int.Parse throw FormatException.
static int Port(string endpoint) => int.Parse(endpoint[(endpoint.LastIndexOf(':') + 1)..]);
