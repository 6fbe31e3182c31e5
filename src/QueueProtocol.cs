using System.Collections.Generic;

namespace BraviRa.Protocol;

/// <summary>
/// Optional fields default so senders that omit them still deserialize; TotalBytes is sent
/// alongside Items and need not be recomputed by the receiver.
/// </summary>
public sealed record QueueStateMessage(
    IReadOnlyList<QueuedItemMessage> Items,
    long TotalBytes,
    bool OffersThumbnails = false,
    string? LaneId = null);
/// <summary>
/// One waiting item; OriginalFileName is what the Vault's incoming queue shows.
/// </summary>
public sealed record QueuedItemMessage(string ItemId, string OriginalFileName, long Size);
public sealed record QueueThumbnailsWantedMessage(IReadOnlyList<string> ItemIds);
/// <summary>
/// A null JpegBase64 means no thumbnail came for that item.
/// </summary>
public sealed record QueueThumbnailMessage(string ItemId, string? JpegBase64);
