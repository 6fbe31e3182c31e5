using System.Security.Authentication;
using BraviRa.Protocol;
using BraviRa.Stubs;

namespace BraviRa.Protocol.Tests;

/// <summary>The relay's client ends against the relay and vault stand-ins on 127.0.0.1.</summary>
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and relay.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly RelayStandIn relay;

    public RelayTests()
    {
        // Port 0 lets the operating system choose, and relay.Port reports the port actually bound.
        relay = RelayStandIn.Start(["--state", Path.Combine(folder, "relay"), "--port", "0"]);
    }

    /// <summary>
    /// Each name gets its own subfolder, so different names get different keys and reusing a name
    /// reopens the same key.
    /// </summary>
    private VaultTransportIdentity Identity(string name) => VaultTransportIdentity.OpenOrCreate(Path.Combine(folder, name), name);

    [Fact]
    public async Task A_sender_reaches_a_registered_vault_through_the_relay()
    {
        using VaultTransportIdentity device = Identity("device");
        using VaultStandIn vault = VaultStandIn.Start(["--state", Path.Combine(folder, "vault"), "--port", "0",
            "--vault-id", "vault-r", "--approve", device.Fingerprint,
            "--relay", $"127.0.0.1:{relay.Port}", "--relay-pin", relay.PublicKeySpkiBase64]);

        RelayConnection? line = null;
        // The vault registers with the relay in the background after Start, so a connect can be
        // refused as UnknownVault. It retries every 100 ms. Once i reaches 50 the filter stops
        // matching and the refusal propagates, giving about five seconds in all.
        for (int i = 0; line is null; i++)
        {
            try
            {
                line = await VaultRelayClient.ConnectToVaultAsync("127.0.0.1", relay.Port, relay.PublicKeySpkiBase64, "vault-r");
            }
            catch (VaultProtocolException refused) when (refused.Code == RelayFaultCodes.UnknownVault && i < 50)
            {
                await Task.Delay(100); // the vault has not registered yet
            }
        }
        // The sender handshake runs over the relay line's stream but pins the vault's key, not the
        // relay's, so the relay only carries bytes.
        await using VaultSenderConnection connection = await VaultSenderConnection.ConnectOverAsync(
            line.Stream, line, device, vault.PublicKeySpkiBase64, new HelloMessage(VaultTransferProtocol.Version, device.Fingerprint));
        string path = Path.Combine(folder, "relayed.txt");
        File.WriteAllText(path, "through the relay");
        VaultSendOutcome outcome = await connection.SendFileAsync("relayed", path, "relayed.txt", "");
        VaultTests.AssertReceiptVerifies(outcome, connection.Handshake);
        await connection.ByeAsync();
    }

    [Fact]
    public async Task A_silent_line_ends_the_hold_and_another_key_cannot_take_its_vault_id()
    {
        using VaultTransportIdentity first = Identity("first"), second = Identity("second");
        (RelayConnection line, byte[] nonce) = await VaultRelayClient.DialAsync("127.0.0.1", relay.Port, relay.PublicKeySpkiBase64);
        using (line)
        {
            // The callback does nothing and no traffic arrives within 300 ms, so the hold ends
            // with LineSilent.
            VaultProtocolException silent = await Assert.ThrowsAsync<VaultProtocolException>(() => VaultRelayClient.HoldOpenAsync(
                line, nonce, first, "vault-x", (_, _) => Task.CompletedTask, silenceTimeout: TimeSpan.FromMilliseconds(300)));
            Assert.Equal(RelayFaultCodes.LineSilent, silent.Code);
        }

        (RelayConnection other, byte[] otherNonce) = await VaultRelayClient.DialAsync("127.0.0.1", relay.Port, relay.PublicKeySpkiBase64);
        using (other)
        {
            VaultProtocolException conflict = await Assert.ThrowsAsync<VaultProtocolException>(() => VaultRelayClient.HoldOpenAsync(
                other, otherNonce, second, "vault-x", (_, _) => Task.CompletedTask));
            Assert.Equal(RelayFaultCodes.IdentityConflict, conflict.Code);
        }
    }

    [Fact]
    public async Task Unknown_vaults_and_wrong_pins_are_refused()
    {
        // An id that no vault has held is refused by the relay itself.
        VaultProtocolException unknown = await Assert.ThrowsAsync<VaultProtocolException>(() =>
            VaultRelayClient.ConnectToVaultAsync("127.0.0.1", relay.Port, relay.PublicKeySpkiBase64, "never-registered"));
        Assert.Equal(RelayFaultCodes.UnknownVault, unknown.Code);

        using VaultTransportIdentity stranger = Identity("stranger");
        // The vault id is the same as above, yet the error is now AuthenticationException, so the
        // pin is checked during TLS before any vault lookup.
        await Assert.ThrowsAsync<AuthenticationException>(() =>
            VaultRelayClient.ConnectToVaultAsync("127.0.0.1", relay.Port, stranger.PublicKeySpkiBase64, "never-registered"));
    }

    public void Dispose() => relay.Dispose();
}
