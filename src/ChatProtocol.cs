/*
 * Immutable chat records; the two wrapper records share one shape, each holding a read-only
 * ChatMessage list.
 */
using System;
using System.Collections.Generic;

namespace BraviRa.Protocol;

public sealed record ChatMessage(string MessageId, bool FromVault, string Text, DateTimeOffset WrittenUtc);
public sealed record ChatUpMessage(IReadOnlyList<ChatMessage> Messages);
public sealed record ChatDownMessage(IReadOnlyList<ChatMessage> Messages);
