namespace DesktopMascot.Core.Settings;

public sealed record AppearanceSettings(string FontFamily = "Yu Gothic UI", double FontSize = 14, int EffectDurationMs = 200, double BalloonOpacity = 0.95, string Theme = "auto");

/// <summary>
/// Record defaults apply when settings omit a value; provider and model ids are plain strings
/// checked nowhere in this file, so any mismatch surfaces only where they are resolved.
/// </summary>
public sealed record AiSettings(string ActiveProviderId = "openai", string ActiveModelId = "gpt-5.6-sol", string Effort = "medium", int MaxOutputTokens = 4096, int HistoryTurns = 20, bool EnableToolUse = true, int MaxToolIterations = 5, string EmbeddingProviderId = "openai", string EmbeddingModelId = "text-embedding-3-small");

public sealed record MemorySettings(bool EnableFactExtraction = true, bool EnableSummarization = true, int RecallLimit = 12, int RecallTokenBudget = 800);

/// <summary>
/// Retention periods are counted in days.
/// </summary>
public sealed record PrivacySettings(bool StoreRawResponses = true, int RawResponseRetentionDays = 30, int TrashRetentionDays = 7, int AutoDeleteLogsAfterDays = 0);

/// <summary>
/// A MonthlyLimitUsd of 0 is the default; WarnAtPercent 80 against a 10 USD limit means warning at
/// 8 USD.
/// </summary>
public sealed record CostSettings(double MonthlyLimitUsd = 0, int WarnAtPercent = 80);

public sealed record EventSettings(bool HourlyChime = true, bool IdleTalk = false, int IdleTalkIntervalMinutes = 30, int IdleTalkDailyLimit = 10);
