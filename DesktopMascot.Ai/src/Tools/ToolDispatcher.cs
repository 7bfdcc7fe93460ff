/*
 * Runs model tool calls by name through the catalog, asking for confirmation first when a tool
 * requires it. Unknown names, refusals, bad argument JSON and execution failures all become error
 * ToolResults, so the model gets text back instead of the loop getting an exception.
 */
using System.Text.Json;
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Ai.Tools;

public sealed record ToolDispatchResult(string ToolCallId, string ToolName, ToolResult Result);

public sealed class ToolDispatcher(ToolCatalog catalog, IToolConfirmation confirmation)
{
    public async Task<ToolDispatchResult> DispatchAsync(ToolCall call, CancellationToken cancellationToken = default)
    {
        if (!catalog.TryGet(call.Name, out var tool))
            return new(call.Id, call.Name, new("不明なツールです: " + call.Name, true));
        // A refused confirmation skips parsing and execution entirely.
        if (tool.RequiresConfirmation && !await confirmation.ConfirmAsync(call.Name, call.ArgumentsJson, cancellationToken))
            return new(call.Id, call.Name, new("ユーザが操作を拒否しました。", true));
        // Every exception except OperationCanceledException is turned into a result, so
        // cancellation still propagates to the caller.
        try
        {
            using var document = JsonDocument.Parse(call.ArgumentsJson);
            return new(call.Id, call.Name, await tool.ExecuteAsync(document.RootElement, cancellationToken));
        }
        catch (JsonException ex) { return new(call.Id, call.Name, new("引数 JSON が不正です: " + ex.Message, true)); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(call.Id, call.Name, new("ツール実行に失敗しました: " + ex.Message, true));
        }
    }

    /// <summary>
    /// All calls start at once; WhenAll returns the results in the same order as the calls.
    /// </summary>
    public Task<ToolDispatchResult[]> DispatchAllAsync(
        IEnumerable<ToolCall> calls, CancellationToken cancellationToken = default) =>
        Task.WhenAll(calls.Select(call => DispatchAsync(call, cancellationToken)));
}
