/*
 * Produces a short title and summary for a chat session and saves them. The code reads up to the
 * 100 most recent messages and labels each as user or mascot. It asks the chat client for a JSON
 * reply with exactly title and summary fields, cuts these to 20 and 200 characters, and stores
 * them through the conversation repository before returning them.
 */
using System.Text.Json;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Persistence;

namespace DesktopMascot.Ai.Memory;

public sealed record SessionSummary(string Title, string Summary);

public sealed class SummaryGenerator
{
    private const string Prompt = "会話を日本語で簡潔に要約してください。タイトルは20字以内、要約は200字以内です。";
    private static readonly JsonSchema Schema = CreateSchema();
    private readonly IChatClient _client;
    private readonly IConversationRepository _conversations;
    private readonly string _modelId;

    public SummaryGenerator(
        IChatClient client,
        IConversationRepository conversations,
        string modelId)
    {
        _client = client;
        _conversations = conversations;
        _modelId = modelId;
    }

    public async Task<SessionSummary> GenerateAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        var messages = await _conversations.GetRecentMessagesAsync(sessionId, 100, cancellationToken);
        // Only the User role is labelled as the user; every other stored role, system included, is
        // shown as the mascot.
        var transcript = string.Join("\n", messages.Select(x =>
            $"{((MessageRole)x.Role == MessageRole.User ? "ユーザ" : "マスコット")}: {x.Content}"));
        var request = new ChatRequest
        {
            ModelId = _modelId,
            SystemPrompt = Prompt,
            Messages = [new ChatMessage(MessageRole.User, transcript)],
            ResponseSchema = Schema,
            Workload = ChatWorkload.Background,
            Effort = ReasoningEffort.Low,
            MaxOutputTokens = 512,
        };
        var response = await _client.CompleteAsync(request, cancellationToken);
        using var document = JsonDocument.Parse(response.Text);
        var root = document.RootElement;
        // A null title falls back to a default label and a null summary to empty. Truncation is
        // then applied even if the model ignored the length limits in the prompt.
        var summary = new SessionSummary(
            Trim(root.GetProperty("title").GetString() ?? "会話", 20),
            Trim(root.GetProperty("summary").GetString() ?? "", 200));
        // The summary is persisted before it is returned, so if the update throws, the caller gets
        // no result.
        await _conversations.UpdateSummaryAsync(sessionId, summary.Title, summary.Summary, cancellationToken);
        return summary;
    }

    /// <summary>
    /// Length is counted in UTF-16 chars, so a 25-char title keeps its first 20.
    /// </summary>
    private static string Trim(string value, int length) =>
        value.Length <= length ? value : value[..length];

    private static JsonSchema CreateSchema()
    {
        using var document = JsonDocument.Parse(
            """{"type":"object","properties":{"title":{"type":"string"},"summary":{"type":"string"}},"required":["title","summary"],"additionalProperties":false}""");
        // Clone keeps the schema element valid after the using block disposes the document.
        return new JsonSchema("session_summary", document.RootElement.Clone(), true);
    }
}
