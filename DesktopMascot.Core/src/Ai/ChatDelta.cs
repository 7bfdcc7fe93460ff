namespace DesktopMascot.Core.Ai;

/// <summary>Streaming events emitted by IChatClient. Providers normalize their wire
/// protocol (Anthropic SSE, OpenAI deltas) into this one shape.</summary>
public abstract record ChatDelta
{
    public sealed record TextDelta(string Text) : ChatDelta;
    public sealed record ThinkingDelta(string Text) : ChatDelta;   // extended thinking, if surfaced
    public sealed record ToolCallStarted(string Id, string Name) : ChatDelta;
    /// <summary>
    /// Arguments arrive as JSON fragments keyed by Id; concatenate them in arrival order before
    /// parsing.
    /// </summary>
    public sealed record ToolCallArguments(string Id, string JsonFragment) : ChatDelta;
    /// <summary>
    /// Completed and Failed close the stream; any other delta carries partial output.
    /// </summary>
    public sealed record Completed(ChatResult Result) : ChatDelta;
    public sealed record Failed(ChatError Error) : ChatDelta;
}
