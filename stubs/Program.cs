// The stand-ins for the servers this repository does not hold: `vault` stands in for the vault
// server, `relay` for the relay server. Each listens on 127.0.0.1 until the process is stopped.
using BraviRa.Stubs;

switch (args.FirstOrDefault())
{
    case "vault":
        using (VaultStandIn.Start(args[1..]))
        {
            await Task.Delay(Timeout.Infinite);
        }
        break;
    case "relay":
        using (RelayStandIn.Start(args[1..]))
        {
            await Task.Delay(Timeout.Infinite);
        }
        break;
    default:
        Console.Error.WriteLine("usage: vault [--state DIR] [--port N] [--vault-id ID] [--approve FINGERPRINT]... "
            + "[--limit BYTES_PER_SECOND] [--say TEXT]... [--relay HOST:PORT --relay-pin SPKI]"
            + Environment.NewLine + "       relay [--state DIR] [--port N]");
        return 2;
}
return 0;

namespace BraviRa.Stubs
{
    internal static class Options
    {
        /// <summary>"--name value" pairs; a repeated name keeps every value in order.</summary>
        public static ILookup<string, string> Parse(string[] args) =>
            Enumerable.Range(0, args.Length / 2).ToLookup(i => args[2 * i].TrimStart('-'), i => args[2 * i + 1]);

        public static (string Host, int Port) Endpoint(string value) =>
            (value[..value.LastIndexOf(':')], int.Parse(value[(value.LastIndexOf(':') + 1)..]));
    }
}
