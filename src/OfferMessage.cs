/*
 * Immutable record describing one offered file, where the modified time and Category are nullable
 * and Category defaults to null.
 */
using System;

namespace BraviRa.Protocol;

public sealed record OfferMessage(
    string ItemId,
    string OriginalFileName,
    string RelativeFolder,
    long Size,
    string Sha256,
    DateTimeOffset? OriginalModifiedUtc,
    string? Category = null);
