/*
 * Immutable settings records, grouped by concern, plus a factory for the built-in provider and
 * model list. Each positional parameter has a default, so any setting left out takes the value
 * written here, and with-expressions produce changed copies. The records hold data only; the
 * default ids in AiSettings name entries in the list that DefaultProviders.Create returns.
 */
namespace DesktopMascot.Core.Settings;

public sealed record AppearanceSettings(string FontFamily = "Yu Gothic UI", double FontSize = 14, int EffectDurationMs = 200, double BalloonOpacity = 0.95, string Theme = "auto");

/// <summary>
/// The default provider and model ids, for both chat and embedding, match entries in
/// DefaultProviders.Create, so a change to either place should be made in both.
/// </summary>
public sealed record AiSettings(string ActiveProviderId = "openai", string ActiveModelId = "gpt-5.6-sol", string Effort = "medium", int MaxOutputTokens = 4096, int HistoryTurns = 20, bool EnableToolUse = true, int MaxToolIterations = 5, string EmbeddingProviderId = "openai", string EmbeddingModelId = "text-embedding-3-small");

public sealed record MemorySettings(bool EnableFactExtraction = true, bool EnableSummarization = true, int RecallLimit = 12, int RecallTokenBudget = 800);

public sealed record PrivacySettings(bool StoreRawResponses = true, int RawResponseRetentionDays = 30, int TrashRetentionDays = 7, int AutoDeleteLogsAfterDays = 0);

public sealed record CostSettings(double MonthlyLimitUsd = 0, int WarnAtPercent = 80);

public sealed record EventSettings(bool HourlyChime = true, bool IdleTalk = false, int IdleTalkIntervalMinutes = 30, int IdleTalkDailyLimit = 10);

public sealed record HotkeySettings(string ToggleMascot = "Ctrl+Shift+M", string OpenChat = "Ctrl+Shift+C");

/// <summary>
/// Permissions the user granted, keyed by plugin name; the value lists the permission names
/// separated by commas.
/// </summary>
public sealed record PluginSettings
{
    /// <summary>
    /// Record equality compares this dictionary by reference, so two instances holding the same
    /// grants are not equal unless they share one dictionary object.
    /// </summary>
    public IReadOnlyDictionary<string, string> GrantedPermissions { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// Endpoint is the API base address, for example "http://127.0.0.1:5199/v1"; null means the
/// provider's own service.
/// </summary>
public sealed record ProviderSettings(string Id, IReadOnlyList<ModelSettings> Models, string? Endpoint = null);

/// <summary>
/// Roles holds tags such as "chat" or "embedding"; the embedding entry below uses MaxOutput 0 and
/// disables streaming, tool use and structured output.
/// </summary>
public sealed record ModelSettings(
    string Id,
    string DisplayName,
    int ContextWindow,
    int MaxOutput,
    bool Streaming,
    bool ToolUse,
    bool StructuredOutput,
    IReadOnlyList<string> Roles,
    double InputUsdPerMTok,
    double OutputUsdPerMTok);

public static class DefaultProviders
{
    /// <summary>
    /// The expression body runs on every call, so each caller gets a new list and new records.
    /// </summary>
    public static IReadOnlyList<ProviderSettings> Create() =>
    [
        new("openai",
        [
            new("gpt-5.6-sol", "GPT-5.6 Sol", 400_000, 128_000, true, true, true, ["chat", "summarize", "extract"], 1.25, 10),
            new("text-embedding-3-small", "text-embedding-3-small", 8_191, 0, false, false, false, ["embedding"], 0.02, 0),
        ]),
    ];
}
