using System.Security.Authentication;
using System.Text.Json;
using BraviRa.Protocol;
using BraviRa.Stubs;

namespace BraviRa.Protocol.Tests;

/// <summary>The sender's jobs against the vault stand-in on 127.0.0.1 and a free port.</summary>
public sealed class VaultTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly VaultTransportIdentity device;
    private VaultStandIn? vault;

    public VaultTests()
    {
        device = VaultTransportIdentity.OpenOrCreate(Path.Combine(folder, "device"), "device");
    }

    private string VaultState => Path.Combine(folder, "vault");

    /// <summary>
    /// The state folder and port 0 always come first and the test's options follow. The field
    /// assignment lets ConnectAsync and Dispose find the vault.
    /// </summary>
    private VaultStandIn StartVault(params string[] options) =>
        vault = VaultStandIn.Start(["--state", VaultState, "--port", "0", .. options]);

    /// <summary>
    /// The pin defaults to the vault's own key and the version to the current one. A wrong pin or
    /// version can be passed to test refusals.
    /// </summary>
    private Task<VaultSenderConnection> ConnectAsync(string? pin = null, int version = VaultTransferProtocol.Version) =>
        VaultSenderConnection.ConnectAsync("127.0.0.1", vault!.Port, device, pin ?? vault.PublicKeySpkiBase64,
            new HelloMessage(version, device.Fingerprint));

    private string WriteFile(string name, int size)
    {
        string path = Path.Combine(folder, name);
        // The content is deterministic: byte i is i*7 mod 251, so i=40 gives 280 mod 251 = 29.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 % 251)).ToArray());
        return path;
    }

    internal static void AssertReceiptVerifies(VaultSendOutcome outcome, VaultHandshakeResult handshake)
    {
        Assert.True(outcome.Protected, outcome.Message);
        // The receipt JSON is read with web defaults and checked against the signing identity the
        // vault gave in the handshake.
        VaultReceipt receipt = JsonSerializer.Deserialize<VaultReceipt>(outcome.ReceiptJson!, JsonSerializerOptions.Web)!;
        Assert.True(ReceiptSignatureVerifier.Verify(receipt, handshake.ReceiptSigning!));
    }

    [Fact]
    public async Task Connect_pins_the_vault_key_and_is_accepted()
    {
        // The --limit option reappears in the handshake as SendLimit.BytesPerSecond.
        StartVault("--approve", device.Fingerprint, "--vault-id", "vault-1", "--limit", "5000");
        await using VaultSenderConnection connection = await ConnectAsync();
        Assert.True(connection.Handshake.Accepted);
        Assert.Equal(("vault-1", "approved"), (connection.Handshake.VaultId, connection.Handshake.DeviceState));
        Assert.Equal(vault!.PublicKeySpkiBase64, connection.Handshake.ServerPublicKeySpkiBase64);
        Assert.Equal(5000, connection.Handshake.SendLimit?.BytesPerSecond);
        // ValidateIdentity throws if the handshake's key id does not match its key.
        ReceiptSignatureVerifier.ValidateIdentity(connection.Handshake.ReceiptSigning!);
    }

    [Fact]
    public async Task Queue_report_brings_its_previews_to_the_vault()
    {
        StartVault("--approve", device.Fingerprint);
        await using VaultSenderConnection connection = await ConnectAsync();
        byte[] jpeg = [0xFF, 0xD8, 1, 2, 3];
        // The preview callback returns bytes only for item "a", so exactly one preview file is
        // expected.
        await connection.ReportQueueAsync(
            [new QueuedItemMessage("a", "a.jpg", 5), new QueuedItemMessage("b", "b.txt", 9)],
            itemId => itemId == "a" ? jpeg : null,
            laneId: null);
        await connection.ExchangeMessagesAsync([]); // a round trip: the vault has read the previews

        string previews = Path.Combine(VaultState, "previews");
        // Assert.Single also fails if "b.txt" produced a preview.
        Assert.Equal(jpeg, File.ReadAllBytes(Assert.Single(Directory.GetFiles(previews))));
    }

    [Fact]
    public async Task Notes_cross_both_ways()
    {
        StartVault("--approve", device.Fingerprint, "--say", "from the vault");
        await using VaultSenderConnection connection = await ConnectAsync();
        // Notes sent here come back paired with the vault's own notes. The vault logs the sender's
        // note to notes.log.
        IReadOnlyList<ChatMessage> back = await connection.ExchangeMessagesAsync(
            [new ChatMessage("m1", false, "from the sender", DateTimeOffset.UtcNow)]);
        ChatMessage note = Assert.Single(back);
        Assert.Equal(("from the vault", true), (note.Text, note.FromVault));
        Assert.Contains("from the sender", File.ReadAllText(Path.Combine(VaultState, "notes.log")));
    }

    [Fact]
    public async Task Files_are_sent_to_receipts_that_verify_and_again_are_already_protected()
    {
        StartVault("--approve", device.Fingerprint);
        string[] files = [WriteFile("big.bin", 600_000), WriteFile("small.txt", 10)];
        await using (VaultSenderConnection connection = await ConnectAsync())
        {
            foreach (string path in files)
            {
                // The arguments are item id, local path, file name and folder, and the vault
                // stores the file under store/docs/<name>.
                VaultSendOutcome outcome = await connection.SendFileAsync(
                    Path.GetFileName(path), path, Path.GetFileName(path), "docs");
                AssertReceiptVerifies(outcome, connection.Handshake);
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(VaultState, "store", "docs", Path.GetFileName(path))));
            }
            await connection.ByeAsync();
        }

        // This is a fresh connection after bye, and the send reuses the first file's content under
        // a new item id.
        await using VaultSenderConnection again = await ConnectAsync();
        int chunks = 0;
        // The callback counts its calls, so zero calls means no payload crossed for content the
        // vault already holds, while a receipt is still returned.
        VaultSendOutcome repeat = await again.SendFileAsync("another-id", files[0], "big.bin", "docs", null,
            () => { chunks++; return 0; });
        Assert.True(repeat.AlreadyProtected);
        Assert.Equal(0, chunks);
        AssertReceiptVerifies(repeat, again.Handshake);
    }

    [Fact]
    public async Task A_send_cut_off_resumes_from_what_the_vault_holds()
    {
        StartVault("--approve", device.Fingerprint);
        // The callback cancels the token on its third call, and the send is expected to end in an
        // OperationCanceledException.
        string path = WriteFile("large.bin", 1_200_000);
        using CancellationTokenSource cut = new();
        int chunks = 0;
        await using (VaultSenderConnection first = await ConnectAsync())
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first.SendFileAsync("large", path, "large.bin",
                "", null, () => { if (++chunks == 3) cut.Cancel(); return 0; }, cut.Token));
        }

        await using VaultSenderConnection second = await ConnectAsync();
        // The next handshake lists "large" in SendFirst because the vault holds a partial copy.
        Assert.Contains("large", second.Handshake.SendFirst!);
        VaultSendOutcome outcome = await second.SendFileAsync("large", path, "large.bin", "");
        // The second send starts from a nonzero offset and still produces an identical stored
        // file.
        Assert.True(outcome.ResumedFromOffset > 0);
        AssertReceiptVerifies(outcome, second.Handshake);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(VaultState, "store", "large.bin")));
    }

    [Fact]
    public async Task Refusals_reach_the_caller()
    {
        // No device is approved here, so a successful connect leaves the device pending.
        StartVault();
        // A hello with version 2 is refused with ProtocolMismatch.
        VaultProtocolException mismatch = await Assert.ThrowsAsync<VaultProtocolException>(() => ConnectAsync(version: 2));
        Assert.Equal(VaultFaultCodes.ProtocolMismatch, mismatch.Code);

        using VaultTransportIdentity stranger = VaultTransportIdentity.OpenOrCreate(Path.Combine(folder, "stranger"), "x");
        // Pinning a key that is not the vault's fails TLS with AuthenticationException.
        await Assert.ThrowsAsync<AuthenticationException>(() => ConnectAsync(pin: stranger.PublicKeySpkiBase64));

        await using VaultSenderConnection pending = await ConnectAsync();
        // A pending device completes the handshake but is not accepted.
        Assert.Equal((false, "pending"), (pending.Handshake.Accepted, pending.Handshake.DeviceState));
        VaultSendOutcome refused = await pending.SendFileAsync("x", WriteFile("x.txt", 3), "x.txt", "");
        Assert.False(refused.Protected);
        // Sending while pending returns an unprotected outcome carrying the handshake's message
        // instead of throwing.
        Assert.Equal(pending.Handshake.Message, refused.Message);
    }

    [Fact]
    public async Task A_missing_file_is_not_offered()
    {
        StartVault("--approve", device.Fingerprint);
        await using VaultSenderConnection connection = await ConnectAsync();
        // A path that does not exist throws FileNotFoundException to the caller.
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            connection.SendFileAsync("gone", Path.Combine(folder, "gone.txt"), "gone.txt", ""));
    }

    public void Dispose()
    {
        // vault is null when a test ended before calling StartVault.
        vault?.Dispose();
        device.Dispose();
    }
}
