using System.Buffers.Binary;
using System.Text.Json;

namespace BraviRa.Protocol;

/// <summary>A refusal or protocol failure, carrying a vault or relay fault code.</summary>
public sealed class VaultProtocolException : Exception
{
    public VaultProtocolException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    /// <summary>One of VaultFaultCodes or RelayFaultCodes.</summary>
    public string Code { get; }
}

/// <summary>One control frame as read: its type, with the body left for Read to deserialize.</summary>
public sealed class VaultFrame
{
    private readonly JsonElement body;

    public VaultFrame(string type, JsonElement body)
    {
        Type = type;
        this.body = body;
    }

    public string Type { get; }

    public T Read<T>() =>
        body.Deserialize<T>(JsonSerializerOptions.Web)
        ?? throw new VaultProtocolException(VaultFaultCodes.BadRequest, $"The '{Type}' frame has no body.");
}

/// <summary>
/// Frames over one stream: each frame is a 4-byte big-endian length, then that many bytes. A
/// control frame holds UTF-8 JSON {"type", "body"}; a chunk is a "chunk" control frame followed by
/// one frame of exactly its raw bytes.
/// </summary>
/// <remarks>
/// Reads take exactly each frame's bytes and nothing beyond, because after relay-session-ready the
/// same stream carries the spliced peer's TLS bytes. Writes are serialized, so frames written
/// from two places never interleave.
/// </remarks>
public sealed class VaultFrameStream : IAsyncDisposable
{
    private sealed record Envelope(string Type, JsonElement Body);

    private readonly Stream stream;
    private readonly SemaphoreSlim writing = new(1, 1);

    public VaultFrameStream(Stream stream)
    {
        this.stream = stream;
    }

    public Task WriteControlAsync<T>(string type, T body, CancellationToken cancellationToken) =>
        WriteFramesAsync([Control(type, body)], cancellationToken);

    public Task WriteChunkAsync(
        string itemId,
        long offset,
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken) =>
        WriteFramesAsync([Control(VaultMessageTypes.Chunk, new ChunkMessage(itemId, offset, data.Length)), data], cancellationToken);

    /// <summary>The next control frame, or null when the stream ends cleanly before one starts.</summary>
    public async Task<VaultFrame?> ReadControlAsync(CancellationToken cancellationToken)
    {
        byte[]? payload = await ReadFrameAsync(VaultTransferProtocol.MaxControlFrameBytes, cancellationToken)
            .ConfigureAwait(false);
        if (payload is null)
        {
            return null;
        }
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(payload, JsonSerializerOptions.Web)
                            ?? throw new VaultProtocolException(VaultFaultCodes.BadRequest, "A control frame was empty.");
        return new VaultFrame(envelope.Type, envelope.Body);
    }

    /// <summary>The raw bytes that follow a "chunk" control frame, exactly chunk.Length of them.</summary>
    public async Task<byte[]> ReadChunkAsync(ChunkMessage chunk, CancellationToken cancellationToken)
    {
        byte[] data = await ReadFrameAsync(VaultTransferProtocol.MaxChunkBytes, cancellationToken).ConfigureAwait(false)
                      ?? throw new EndOfStreamException("The stream ended before a chunk's bytes.");
        if (data.Length != chunk.Length)
        {
            throw new VaultProtocolException(
                VaultFaultCodes.BadRequest,
                $"A chunk announced {chunk.Length} bytes and carried {data.Length}.");
        }
        return data;
    }

    private static byte[] Control<T>(string type, T body) =>
        JsonSerializer.SerializeToUtf8Bytes(new { type, body }, JsonSerializerOptions.Web);

    /// <summary>Writes the frames back to back, with no other write between them.</summary>
    private async Task WriteFramesAsync(ReadOnlyMemory<byte>[] payloads, CancellationToken cancellationToken)
    {
        byte[] length = new byte[4];
        await writing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (ReadOnlyMemory<byte> payload in payloads)
            {
                BinaryPrimitives.WriteInt32BigEndian(length, payload.Length);
                await stream.WriteAsync(length, cancellationToken).ConfigureAwait(false);
                await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            }
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writing.Release();
        }
    }

    private async Task<byte[]?> ReadFrameAsync(int maximum, CancellationToken cancellationToken)
    {
        byte[] length = new byte[4];
        int read = await stream.ReadAtLeastAsync(length, length.Length, throwOnEndOfStream: false, cancellationToken)
            .ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }
        if (read < length.Length)
        {
            throw new EndOfStreamException("The stream ended inside a frame's length.");
        }
        uint size = BinaryPrimitives.ReadUInt32BigEndian(length);
        if (size > maximum)
        {
            throw new VaultProtocolException(VaultFaultCodes.TooLarge, $"A frame of {size} bytes is over the {maximum}-byte limit.");
        }
        byte[] payload = new byte[size];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    /// <summary>Disposes the stream this wraps.</summary>
    public ValueTask DisposeAsync() => stream.DisposeAsync();
}
