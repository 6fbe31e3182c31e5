/*
 * Holds shared relay settings. The const values are copied into calling assemblies at compile
 * time, while the TimeSpan fields are read at run time.
 */
namespace BraviRa.Protocol;

public static class VaultRelayProtocol
{
    public const int Version = 1;

    public const int DefaultPort = 47830;

    public const string ApplicationProtocol = "bravira-relay/1";

    public const string TransportHostName = "bravira-relay";

    /// <summary>
    /// 128 * 1024 = 131072 bytes.
    /// </summary>
    public const int PipeBufferBytes = 128 * 1024;

    public const int ChallengeNonceBytes = 32;

    /// <summary>
    /// The control timings are ordered ping 45 s &lt; silence 100 s &lt; idle 150 s.
    /// </summary>
    public static readonly TimeSpan ControlPingInterval = TimeSpan.FromSeconds(45);

    public static readonly TimeSpan ControlIdleTimeout = TimeSpan.FromSeconds(150);

    public static readonly TimeSpan ControlSilenceTimeout = TimeSpan.FromSeconds(100);

    public static readonly TimeSpan SessionOpenTimeout = TimeSpan.FromSeconds(30);
}
