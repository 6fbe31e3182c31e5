using System.Diagnostics;
using System.Security.Cryptography;

namespace BraviRa.Protocol;

public sealed partial class VaultSenderConnection
{
    /// <summary>Streams file content in chunks starting at the Vault's resume offset.</summary>
    private async Task StreamContentAsync(
        string itemId,
        string filePath,
        long size,
        long resumeOffset,
        CancellationToken cancellationToken)
    {
        await using FileStream source = new(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 256 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (resumeOffset > 0)
        {
            // Seeking to the Vault's offset keeps the file position equal to the position stamped
            // on each chunk.
            source.Seek(resumeOffset, SeekOrigin.Begin);
        }

        byte[] buffer = new byte[VaultTransferProtocol.DefaultChunkBytes];
        long position = resumeOffset;
        // Paces the send toward the caller's bytes-per-second limit by sleeping in
        // proportion to what each chunk actually moved; changing the limit takes effect mid-file.
        Stopwatch pace = new();
        while (position < size)
        {
            long limit = _bytesPerSecond?.Invoke() ?? 0;
            // Under a limit the chunk shrinks to a quarter of a second's worth of it, so the
            // pacing sleep below holds the *average* to the limit instead of every chunk
            // transmitting at buffer speed behind a sleep that then outweighs it.
            int buffered = limit > 0
                ? (int)Math.Clamp(limit / 4, 16384L, buffer.Length)
                : buffer.Length;
            int want = (int)Math.Min(buffered, size - position);
            int read = await source.ReadAsync(buffer.AsMemory(0, want), cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                // A file that shrank after it was hashed and offered ends the send, rather than
                // producing a short upload.
                throw new IOException("The file being sent ended earlier than its reported size.");
            }
            // Measures the write only — the source read above stays
            // outside, so a disk that ran behind the limit is not charged to the wire.
            pace.Restart();
            await _frames.WriteChunkAsync(itemId, position, buffer.AsMemory(0, read), cancellationToken)
                .ConfigureAwait(false);
            position += read;
            if (limit > 0)
            {
                // Target time for this chunk at the limit: 250,000 bytes at 1,000,000 B/s is 0.25
                // s. Only the part not already spent writing is slept.
                TimeSpan wire = TimeSpan.FromSeconds(read / (double)limit);
                TimeSpan spent = pace.Elapsed;
                if (wire > spent)
                {
                    await Task.Delay(wire - spent, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>Reads the next frame, converting a fault frame into a typed exception.</summary>
    private async Task<VaultFrame> ReadOrFaultAsync(CancellationToken cancellationToken)
    {
        VaultFrame frame = await _frames.ReadControlAsync(cancellationToken).ConfigureAwait(false)
                           ?? throw new VaultProtocolException(
                               VaultFaultCodes.InternalError,
                               "The Vault closed the connection unexpectedly.");
        if (frame.Type == VaultMessageTypes.Fault)
        {
            FaultMessage fault = frame.Read<FaultMessage>();
            throw new VaultProtocolException(fault.Code, fault.Reason);
        }
        return frame;
    }

    /// <summary>Whole-file SHA-256 as lowercase hex, streamed so any size stays O(1).</summary>
    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Lowercase hex, 64 characters, matching the hash sent in the offer.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public async ValueTask DisposeAsync()
    {
        // The frame stream goes first, then the owner, so the TLS layer can close before the
        // transport it sits on.
        await _frames.DisposeAsync().ConfigureAwait(false);
        _owner?.Dispose();
    }
}
