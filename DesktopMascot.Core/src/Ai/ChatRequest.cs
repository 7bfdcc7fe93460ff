using System.Collections.Generic;

namespace DesktopMascot.Core.Ai;

/// <summary>
/// Immutable request; with-expressions derive variants such as a different workload or schema
/// without touching the original.
/// </summary>
public sealed record ChatRequest
{
    public required string ModelId { get; init; }
    /// <summary>Cached stable system prompt (character persona, guard rules).</summary>
    public required string SystemPrompt { get; init; }
    /// <summary>
    /// Conversation history in order, kept apart from the system prompt so the stable prefix stays
    /// cacheable.
    /// </summary>
    public required IReadOnlyList<ChatMessage> Messages { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Tools is never null and an omitted list means no tools
    /// offered.
    /// </summary>
    public IReadOnlyList<ToolDefinition> Tools { get; init; } = System.Array.Empty<ToolDefinition>();
    /// <summary>
    /// Caps the reply length in tokens; 4096 unless the caller sets another limit.
    /// </summary>
    public int MaxOutputTokens { get; init; } = 4096;
    public ReasoningEffort Effort { get; init; } = ReasoningEffort.Medium;
    /// <summary>Emit explicit cache breakpoints at the stable-prefix seam (when the provider supports it).</summary>
    public bool EnableCaching { get; init; } = true;
    /// <summary>When set, constrain the model to this JSON schema (structured/bounded single-shot calls).</summary>
    public JsonSchema? ResponseSchema { get; init; }

    /// <summary>Operational label, preserved source-only (never sent to the provider). Lets a streaming
    /// consumer filter on what the call is *for* — e.g. the wake loop draining only its own
    /// <see cref="ChatWorkload.Conversation"/> turns instead of being starved by a housekeeper's
    /// <see cref="ChatWorkload.Background"/> chatter on the same provider.</summary>
    public ChatWorkload Workload { get; init; } = ChatWorkload.Conversation;
}
