/*
 * Provider-neutral chat data: a result with text, requested tool calls, token usage and finish
 * reason; tool definitions whose parameters carry a JSON Schema as a JsonElement; an error
 * envelope and an exception sharing a code, transient flag and retry delay; and a model capability
 * descriptor. The types hold data only and validate nothing.
 */
using System.Text.Json;

namespace DesktopMascot.Core.Ai;

/// <summary>チャットの単一応答。</summary>
public sealed record ChatResult(
    string Text,
    IReadOnlyList<ToolCall> ToolCalls,
    TokenUsage? Usage,
    string? FinishReason,
    string? ModelId);

/// <summary>トークン使用量。</summary>
public sealed record TokenUsage(
    int InputTokens,
    int OutputTokens,
    int CacheReadTokens = 0,
    int CacheWriteTokens = 0);

/// <summary>モデルが返したツール呼び出し要求。</summary>
public sealed record ToolCall(
    string Id,
    string Name,
    string ArgumentsJson);

/// <summary>モデルに公開するツール定義。</summary>
public sealed record ToolDefinition(
    string Name,
    string Description,
    JsonSchema Parameters);

/// <summary>プロバイダ中立の JSON Schema 表現。</summary>
public sealed record JsonSchema(
    string Name,
    JsonElement Schema,
    bool Strict = true);

/// <summary>チャット失敗のエンベロープ。</summary>
public sealed record ChatError(
    string Code,
    string Message,
    bool IsTransient = false,
    TimeSpan? RetryAfter = null);

/// <summary>正規化済みの例外。</summary>
public sealed class ChatClientException : Exception
{
    /// <summary>
    /// The message and inner exception go to the base Exception, and the other arguments are stored
    /// as given, so an omitted status code or retry delay stays null.
    /// </summary>
    public ChatClientException(
        string code,
        string message,
        int? statusCode = null,
        bool isTransient = false,
        TimeSpan? retryAfter = null,
        Exception? innerException = null) : base(message, innerException)
    {
        Code = code;
        StatusCode = statusCode;
        IsTransient = isTransient;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// Code, IsTransient and RetryAfter match the same-named fields of ChatError; StatusCode has no
    /// counterpart there.
    /// </summary>
    public string Code { get; }
    public int? StatusCode { get; }
    public bool IsTransient { get; }
    public TimeSpan? RetryAfter { get; }
}

/// <summary>プロバイダが提供するモデルの能力。</summary>
public sealed record ModelDescriptor(
    string Id,
    string DisplayName,
    int ContextWindow,
    int MaxOutput,
    bool Streaming,
    bool ToolUse,
    bool StructuredOutput);
