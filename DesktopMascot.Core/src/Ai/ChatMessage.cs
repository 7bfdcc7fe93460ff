using System.Collections.Generic;

namespace DesktopMascot.Core.Ai;

public sealed record ChatMessage(MessageRole Role, string Content)
{
    /// <summary>
    /// Empty rather than null when the message carries no tool calls.
    /// </summary>
    public IReadOnlyList<ToolCall> ToolCalls { get; init; } = System.Array.Empty<ToolCall>();
    /// <summary>
    /// Null for every role except Tool, where it pairs this result with its matching call.
    /// </summary>
    public string? ToolCallId { get; init; }   // set when Role == Tool: which call this responds to
}
