/*
 * Settings for the mascot app are immutable records with default values. Normalize repairs a
 * loaded instance in two steps. First, it resets the AI provider, the model and the provider list
 * to the built-in defaults if any non-openai provider or placeholder-marked model id appears. Then
 * it trims the user call name and caps its length.
 */
namespace DesktopMascot.Core.Settings;

using System.Linq;

public sealed record AppSettings
{
    public int SchemaVersion { get; init; } = 1;
    public CharacterSettings Character { get; init; } = new();
    public AppearanceSettings Appearance { get; init; } = new("Yu Gothic UI", 14, 200, 0.95, "auto");
    public AiSettings Ai { get; init; } = new("openai", "gpt-5.6-sol", "medium", 4096, 20, true, 5, "openai", "text-embedding-3-small");
    public MemorySettings Memory { get; init; } = new(true, true, 12, 800);
    public PrivacySettings Privacy { get; init; } = new(true, 30, 7, 0);
    public CostSettings Cost { get; init; } = new(0, 80);
    public EventSettings Events { get; init; } = new(true, false, 30, 10);
    public HotkeySettings Hotkeys { get; init; } = new("Ctrl+Shift+M", "Ctrl+Shift+C");
    public PluginSettings Plugins { get; init; } = new();
    public IReadOnlyList<ProviderSettings> Providers { get; init; } = DefaultProviders.Create();

    /// <summary>
    /// Returns a new record and never changes this one, since each repair is a with-copy, so
    /// callers must use the result.
    /// </summary>
    public AppSettings Normalize()
    {
        // openai 以外のプロバイダーや暫定候補名が保存済み設定へ残っている場合、既定値へ修復する。
        var settings = this;
        if (Ai.ActiveProviderId != "openai"
            || Ai.ActiveModelId.Contains("要確定", StringComparison.Ordinal)
            || Providers.Any(x => x.Id != "openai")
            || Providers.SelectMany(x => x.Models).Any(x => x.Id.Contains("要確定", StringComparison.Ordinal)))
        {
            // The whole provider list is replaced, not filtered, so any extra openai models in the
            // saved list are dropped too.
            var fixedProviders = DefaultProviders.Create();
            settings = this with
            {
                Ai = Ai with
                {
                    ActiveProviderId = "openai",
                    ActiveModelId = "gpt-5.6-sol",
                    EmbeddingProviderId = "openai"
                },
                Providers = fixedProviders
            };
        }
        // Blank names fall back to the default name; others are trimmed, then cut to 30
        // characters, so a 35-character name keeps its first 30.
        var trimmed = string.IsNullOrWhiteSpace(settings.Character.UserCallName) ? "お父さん" : settings.Character.UserCallName.Trim();
        return settings with
        {
            Character = settings.Character with { UserCallName = trimmed.Length <= 30 ? trimmed : trimmed[..30] }
        };
    }
}

public sealed record CharacterSettings(Guid ActiveCharacterId, bool AlwaysOnTop, bool ClickThrough, bool StartWithWindows, bool RegisterMctFileType, string UserCallName = "お父さん")
{
    /// <summary>
    /// The parameterless constructor lets AppSettings use new(). It selects the built-in character
    /// id, keeps the window on top, and leaves click-through, autostart and file-type registration
    /// off.
    /// </summary>
    public CharacterSettings() : this(DesktopMascot.Core.Domain.BuiltInCharacters.TokinoId, true, false, false, false) { }
}
