/*
 * Adapts the OpenAI chat API to the app's IChatClient, translating a ChatRequest into OpenAI
 * messages and options and the replies back into ChatResult values. StreamAsync and CompleteAsync
 * both build their request through MapMessages and CreateOptions and report token counts through
 * MapUsage. Streaming yields text and tool-call fragments as they arrive, then a final Completed
 * delta carrying the assembled result. ValidateCredentialAsync checks the key by trying to list
 * models.
 */
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using DesktopMascot.Core.Ai;
using OpenAI;
using OpenAI.Chat;

namespace DesktopMascot.Ai.OpenAI;

public sealed class OpenAIChatClient : IChatClient
{
    private readonly OpenAIClient _client;

    public OpenAIChatClient(string apiKey, IReadOnlyList<ModelDescriptor> availableModels, Uri? endpoint = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        // ClientRetryPolicy(0) allows zero retries, so a failed call surfaces at once instead of
        // being repeated by the SDK.
        _client = new OpenAIClient(new System.ClientModel.ApiKeyCredential(apiKey), new OpenAIClientOptions { RetryPolicy = new System.ClientModel.Primitives.ClientRetryPolicy(0), Endpoint = endpoint });
        AvailableModels = availableModels ?? throw new ArgumentNullException(nameof(availableModels));
    }

    public string ProviderId => "openai";
    public IReadOnlyList<ModelDescriptor> AvailableModels { get; }

    public async IAsyncEnumerable<ChatDelta> StreamAsync(ChatRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();
        // Keyed by the tool call's index in the response, because the id, name and arguments of
        // one call arrive split across many updates.
        var toolCalls = new ConcurrentDictionary<int, ToolCallAccumulator>();
        ChatTokenUsage? usage = null;
        ChatFinishReason? finishReason = null;

        // Each update can carry both text parts and tool-call fragments, so both loops run for
        // every update.
        await foreach (var update in _client.GetChatClient(request.ModelId)
            .CompleteChatStreamingAsync(MapMessages(request), CreateOptions(request), cancellationToken))
        {
            foreach (var delta in update.ContentUpdate)
            {
                if (string.IsNullOrEmpty(delta.Text)) continue;
                sb.Append(delta.Text);
                yield return new ChatDelta.TextDelta(delta.Text);
            }
            foreach (var delta in update.ToolCallUpdates)
            {
                // The first fragment for an index creates its accumulator; later fragments with
                // the same index extend it.
                var accumulator = toolCalls.GetOrAdd(delta.Index, _ => new ToolCallAccumulator());
                if (!string.IsNullOrEmpty(delta.ToolCallId)) accumulator.Id = delta.ToolCallId;
                if (!string.IsNullOrEmpty(delta.FunctionName))
                {
                    accumulator.Name.Append(delta.FunctionName);
                    // Raised each time a name fragment arrives, with the name assembled so far;
                    // the id is empty if no fragment has carried it yet.
                    yield return new ChatDelta.ToolCallStarted(accumulator.Id, accumulator.Name.ToString());
                }
                if (delta.FunctionArgumentsUpdate is not null)
                {
                    var args = delta.FunctionArgumentsUpdate.ToString();
                    accumulator.Arguments.Append(args);
                    // Only this fragment of the arguments is yielded, while the full JSON text
                    // keeps growing in the accumulator.
                    yield return new ChatDelta.ToolCallArguments(accumulator.Id, args);
                }
            }
            // The first non-null usage and finish reason seen are kept; later updates cannot
            // overwrite them.
            usage ??= update.Usage;
            finishReason ??= update.FinishReason;
        }
        var calls = toolCalls.OrderBy(x => x.Key).Select(x => x.Value.ToToolCall()).ToArray();
        // With no reported finish reason the result says "stop"; with no usage, MapUsage gives
        // zero counts.
        var result = new ChatResult(sb.ToString(), calls, MapUsage(usage), finishReason?.ToString() ?? "stop", request.ModelId);
        yield return new ChatDelta.Completed(result);
    }

    public async Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken cancellationToken)
    {
        var completion = (await _client.GetChatClient(request.ModelId).CompleteChatAsync(MapMessages(request), CreateOptions(request), cancellationToken)).Value;
        // All text parts are joined with no separator, and each tool call's arguments are passed
        // on as raw JSON text.
        return new ChatResult(string.Concat(completion.Content.Select(x => x.Text)), completion.ToolCalls.Select(x => new ToolCall(x.Id, x.FunctionName, x.FunctionArguments.ToString())).ToArray(), MapUsage(completion.Usage), completion.FinishReason.ToString(), request.ModelId);
    }

    public async Task<bool> ValidateCredentialAsync(CancellationToken cancellationToken)
    {
        // Listing models serves as the probe; any exception thrown, whatever its cause, turns into
        // false.
        try { await _client.GetOpenAIModelClient().GetModelsAsync(cancellationToken); return true; } catch { return false; }
    }

    private sealed class ToolCallAccumulator
    {
        public string Id { get; set; } = string.Empty;
        public StringBuilder Name { get; } = new();
        public StringBuilder Arguments { get; } = new();
        public ToolCall ToToolCall() => new(Id, Name.ToString(), Arguments.ToString());
    }

    private static IReadOnlyList<global::OpenAI.Chat.ChatMessage> MapMessages(ChatRequest request)
    {
        // The request's system prompt always goes first, ahead of any System messages already in
        // the history.
        var messages = new List<global::OpenAI.Chat.ChatMessage> { new SystemChatMessage(request.SystemPrompt) };
        foreach (var message in request.Messages)
        {
            messages.Add(message.Role switch
            {
                MessageRole.System => new SystemChatMessage(message.Content),
                MessageRole.User => new UserChatMessage(message.Content),
                MessageRole.Assistant when message.ToolCalls.Count > 0 => new AssistantChatMessage(message.ToolCalls.Select(x => ChatToolCall.CreateFunctionToolCall(x.Id, x.Name, BinaryData.FromString(x.ArgumentsJson)))),
                MessageRole.Assistant => new AssistantChatMessage(message.Content),
                MessageRole.Tool when message.ToolCallId is not null => new ToolChatMessage(message.ToolCallId, message.Content),
                _ => throw new InvalidOperationException($"Unsupported chat message role: {message.Role}")
            });
        }
        return messages;
    }

    private static ChatCompletionOptions CreateOptions(ChatRequest request)
    {
        var options = new ChatCompletionOptions { MaxOutputTokenCount = request.MaxOutputTokens };
        // Offering tools forces reasoning effort to None, e.g. Effort High with one tool gives
        // None, while High with no tools gives High.
        var effort = request.Tools.Count > 0 ? ReasoningEffort.None : request.Effort;
        options.ReasoningEffortLevel = effort switch
        {
            ReasoningEffort.None => ChatReasoningEffortLevel.None,
            ReasoningEffort.Low => ChatReasoningEffortLevel.Low,
            ReasoningEffort.High or ReasoningEffort.Max => ChatReasoningEffortLevel.High,
            _ => ChatReasoningEffortLevel.Medium
        };
        foreach (var tool in request.Tools)
        {
            // The schema JsonElement is copied as raw JSON text, and Strict is passed through
            // unchanged.
            options.Tools.Add(ChatTool.CreateFunctionTool(tool.Name, tool.Description, BinaryData.FromString(tool.Parameters.Schema.GetRawText()), tool.Parameters.Strict));
        }
        if (request.ResponseSchema is { } schema)
        {
            options.ResponseFormat = ChatResponseFormat.CreateJsonSchemaFormat(schema.Name, BinaryData.FromString(schema.Schema.GetRawText()), null, schema.Strict);
        }
        return options;
    }

    /// <summary>
    /// The last TokenUsage field is always 0, and the cached count falls back to 0 when input
    /// details are absent.
    /// </summary>
    private static TokenUsage MapUsage(ChatTokenUsage? usage) => usage is null ? new TokenUsage(0, 0, 0, 0) : new TokenUsage(usage.InputTokenCount, usage.OutputTokenCount, usage.InputTokenDetails?.CachedTokenCount ?? 0, 0);
}
