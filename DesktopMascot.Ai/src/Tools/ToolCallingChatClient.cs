/*
 * Wraps an inner chat client so that tool calls the model returns are run and their outputs are
 * fed back into the same conversation, repeating until the model answers without tool calls.
 * StreamAsync and CompleteAsync both first attach the catalog's tool definitions through
 * WithTools. They then loop: call the inner client, add up token usage, and, when tool calls come
 * back, let ContinueAsync run them through the dispatcher and build the next request. There are at
 * most maxIterations + 1 model calls, and a result that still asks for tools on the last one
 * raises a tool_iteration_limit error.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Ai.Tools;

/// <summary>
/// IChatClient の修飾として、ストリーミングで返った ToolCall を実行して結果を
/// 同じ会話に戻し、モデルの最終応答まで進める。
/// 生成を知るのは provider、実行を知るのはここ、という境界をそのまま型にしている。
/// </summary>
public sealed class ToolCallingChatClient(
    IChatClient inner, ToolCatalog catalog, ToolDispatcher dispatcher, int maxIterations = 5)
    : IChatClient
{
    public string ProviderId => inner.ProviderId;
    public IReadOnlyList<ModelDescriptor> AvailableModels => inner.AvailableModels;

    public Task<bool> ValidateCredentialAsync(CancellationToken ct) => inner.ValidateCredentialAsync(ct);

    public async IAsyncEnumerable<ChatDelta> StreamAsync(
        ChatRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        var current = WithTools(request);
        var usage = new TokenUsage(0, 0, 0, 0);
        // The iteration runs from 0 to maxIterations inclusive, so the default of 5 allows six
        // inner calls and five rounds of tool execution.
        for (var iteration = 0; iteration <= maxIterations; iteration++)
        {
            ChatResult? result = null;
            await foreach (var delta in inner.StreamAsync(current, ct))
            {
                // The inner Completed delta is held back, so callers see a single Completed
                // carrying usage summed over every round, while text deltas from intermediate
                // rounds are still passed through.
                if (delta is ChatDelta.Completed done) { result = done.Result; continue; }
                yield return delta;
            }
            // If the inner stream ends without a Completed delta, enumeration stops without
            // producing a Completed of its own.
            if (result is null) yield break;
            usage = Add(usage, result.Usage);
            if (result.ToolCalls.Count == 0)
            {
                yield return new ChatDelta.Completed(result with { Usage = usage });
                yield break;
            }
            if (iteration == maxIterations)
                throw new ChatClientException("tool_iteration_limit", "ツール呼び出し回数が上限に達しました");

            current = await ContinueAsync(current, result, ct);
        }
    }

    public async Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken ct)
    {
        var current = WithTools(request);
        var usage = new TokenUsage(0, 0, 0, 0);
        for (var iteration = 0; iteration <= maxIterations; iteration++)
        {
            var result = await inner.CompleteAsync(current, ct);
            usage = Add(usage, result.Usage);
            if (result.ToolCalls.Count == 0) return result with { Usage = usage };
            if (iteration == maxIterations)
                throw new ChatClientException("tool_iteration_limit", "ツール呼び出し回数が上限に達しました");
            current = await ContinueAsync(current, result, ct);
        }
        // Not reached, because the final iteration either returns or throws.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Tools are added only for Conversation workloads that bring no tools of their own, and only
    /// when the catalog is non-empty; reasoning effort is then forced to None.
    /// </summary>
    private ChatRequest WithTools(ChatRequest request) =>
        request.Workload != ChatWorkload.Conversation || request.Tools.Count > 0 || catalog.Definitions.Count == 0
            ? request
            : request with { Tools = catalog.Definitions, Effort = ReasoningEffort.None };

    /// <summary>
    /// Copies the messages, appends the assistant turn with its tool calls, then appends one Tool
    /// message per dispatch result, linked by ToolCallId in the order DispatchAllAsync returns
    /// them.
    /// </summary>
    private async Task<ChatRequest> ContinueAsync(ChatRequest request, ChatResult result, CancellationToken ct)
    {
        var messages = request.Messages.ToList();
        messages.Add(new ChatMessage(MessageRole.Assistant, result.Text) { ToolCalls = result.ToolCalls });
        foreach (var output in await dispatcher.DispatchAllAsync(result.ToolCalls, ct))
            messages.Add(new ChatMessage(MessageRole.Tool, output.Result.Content) { ToolCallId = output.ToolCallId });
        return request with { Messages = messages };
    }

    /// <summary>
    /// Sums each counter field by field, e.g. (10,5,0,0) + (20,3,4,0) gives (30,8,4,0).
    /// </summary>
    private static TokenUsage Add(TokenUsage a, TokenUsage b) => new(
        a.InputTokens + b.InputTokens,
        a.OutputTokens + b.OutputTokens,
        a.CacheReadTokens + b.CacheReadTokens,
        a.CacheWriteTokens + b.CacheWriteTokens);
}
