/*
 * Tests for the frame stream run over a single in-memory wire. Three frames are written, then raw
 * unframed bytes are appended, and the wire is rewound so the same stream reads everything back in
 * order. The tests check the byte layout of a control frame and that a chunk payload is read by
 * the length in its chunk header. They also check that reading stops exactly at the end of the
 * last frame, and that an oversized or cut-off frame is refused.
 */
using System.Buffers.Binary;
using System.Text;
using BraviRa.Protocol;

namespace BraviRa.Protocol.Tests;

public class FrameStreamTests
{
    [Fact]
    public async Task Control_frames_and_chunks_cross_intact_without_read_ahead()
    {
        // Writing and reading share this one stream, so the position reset below is what turns the
        // writer into a reader.
        MemoryStream wire = new();
        VaultFrameStream frames = new(wire);
        OfferAckMessage ack = new("item-1", true, false, 7, null, "go on");
        await frames.WriteControlAsync("bye", new ByeMessage(), default);
        await frames.WriteControlAsync("offer-ack", ack, default);
        await frames.WriteChunkAsync("item-1", 7, "abc"u8.ToArray(), default);
        // These bytes carry no frame header, and the assertion near the end reads them back
        // directly. That only works if the frame reader never buffered past the chunk payload.
        wire.Write("spliced"u8);

        // The expected first frame is a four-byte big-endian length followed by the JSON text. The
        // JSON is 24 bytes, so the header is 0,0,0,24, and the prefix counts only the body bytes.
        byte[] bye = [0, 0, 0, 24, .. """{"type":"bye","body":{}}"""u8];
        Assert.Equal(bye, wire.ToArray()[..bye.Length]);
        // Message bodies are serialized with camel-case property names, as the itemId key shows.
        Assert.Contains("\"itemId\":\"item-1\"", Encoding.UTF8.GetString(wire.ToArray()));

        wire.Position = 0;
        Assert.Equal("bye", (await frames.ReadControlAsync(default))!.Type);
        Assert.Equal(ack, (await frames.ReadControlAsync(default))!.Read<OfferAckMessage>());
        // A chunk first arrives as an ordinary control frame of type "chunk", whose body describes
        // the payload that follows it.
        VaultFrame chunkFrame = (await frames.ReadControlAsync(default))!;
        Assert.Equal("chunk", chunkFrame.Type);
        ChunkMessage chunk = chunkFrame.Read<ChunkMessage>();
        // The header records the item id, the value 7 given to WriteChunkAsync and the payload
        // length of 3 bytes.
        Assert.Equal(new ChunkMessage("item-1", 7, 3), chunk);
        // ReadChunkAsync takes the parsed header and reads exactly that many payload bytes.
        Assert.Equal("abc"u8.ToArray(), await frames.ReadChunkAsync(chunk, default));

        Assert.Equal("spliced", new StreamReader(wire).ReadToEnd());
        // At the clean end of the wire, with no bytes of a next header, the read returns null
        // instead of throwing.
        Assert.Null(await frames.ReadControlAsync(default));
    }

    [Fact]
    public async Task Oversized_and_cut_off_frames_are_refused()
    {
        // The first four bytes hold a length one past the limit. The size alone is enough for
        // refusal, so the remaining zero bytes never need to be read.
        byte[] oversized = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(oversized, VaultTransferProtocol.MaxControlFrameBytes + 1);
        VaultProtocolException tooLarge = await Assert.ThrowsAsync<VaultProtocolException>(
            () => new VaultFrameStream(new MemoryStream(oversized)).ReadControlAsync(default));
        Assert.Equal(VaultFaultCodes.TooLarge, tooLarge.Code);

        // The header claims a 10-byte body but only one byte follows. Running out mid-frame throws
        // EndOfStreamException, unlike the null returned at a clean end.
        byte[] cut = [0, 0, 0, 10, (byte)'{'];
        await Assert.ThrowsAsync<EndOfStreamException>(
            () => new VaultFrameStream(new MemoryStream(cut)).ReadControlAsync(default));
    }
}
