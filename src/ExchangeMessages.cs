/*
 * Declares immutable JSON records for an item exchange: offer acknowledgement, chunk descriptor,
 * completion, receipt, rejection and fault. Each property attribute pins a camelCase wire name, so
 * renaming a C# property does not change the JSON.
 */
using System.Text.Json.Serialization;

namespace BraviRa.Protocol;

/// <summary>
/// Message defaults to null, so callers can leave it out of the constructor. ReceiptJson is also
/// nullable, but callers must still pass it.
/// </summary>
public sealed record OfferAckMessage(
    [property: JsonPropertyName("itemId")] string ItemId,
    [property: JsonPropertyName("accept")] bool Accept,
    [property: JsonPropertyName("alreadyProtected")] bool AlreadyProtected,
    [property: JsonPropertyName("resumeOffset")] long ResumeOffset,
    [property: JsonPropertyName("receiptJson")] string? ReceiptJson,
    [property: JsonPropertyName("message")] string? Message = null);

/// <summary>
/// Offset is a long, so positions past 2 GB fit. Length is an int, which limits a single chunk to
/// int.MaxValue bytes. No payload bytes are carried here.
/// </summary>
public sealed record ChunkMessage(
    [property: JsonPropertyName("itemId")] string ItemId,
    [property: JsonPropertyName("offset")] long Offset,
    [property: JsonPropertyName("length")] int Length);

public sealed record CompleteMessage(
    [property: JsonPropertyName("itemId")] string ItemId);

public sealed record ReceiptMessage(
    [property: JsonPropertyName("itemId")] string ItemId,
    [property: JsonPropertyName("receiptJson")] string? ReceiptJson);

public sealed record RejectedMessage(
    [property: JsonPropertyName("itemId")] string ItemId,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// Unlike RejectedMessage, this record has no ItemId, so it is not tied to one item.
/// </summary>
public sealed record FaultMessage(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("reason")] string Reason);
