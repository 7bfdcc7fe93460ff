/*
 * Shows the settings dialog. The constructor copies each value from the loaded AppSettings into
 * its control. The save handler reads the controls back into a new settings record, parsing and
 * clamping numeric text, and stores any newly typed API key separately. It then persists the
 * record and applies the options that can change at once to the mascot, balloon, registrar and
 * call-name state. Closing only hides the window, so the instance keeps its controls and its
 * _settings copy.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DesktopMascot.App.Infrastructure;
using DesktopMascot.App.Services;
using DesktopMascot.Core.Settings;

namespace DesktopMascot.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Replaced with a new record on each save, so later saves build on the values this window last
    /// saved rather than on the constructor argument.
    /// </summary>
    private AppSettings _settings;
    private readonly SettingsStore _store;
    private readonly SecretStore _secrets;
    private readonly MascotWindow _mascot;
    private readonly BalloonWindow _balloon;
    private readonly FileTypeRegistrar _registrar;
    private readonly UserCallNameState _userCallName;

    public SettingsWindow(AppSettings settings, SettingsStore store, SecretStore secrets,
        MascotWindow mascot, BalloonWindow balloon, FileTypeRegistrar registrar, UserCallNameState userCallName)
    {
        InitializeComponent();
        _settings = settings;
        _store = store;
        _secrets = secrets;
        _mascot = mascot;
        _balloon = balloon;
        _registrar = registrar;
        _userCallName = userCallName;
        AlwaysOnTop.IsChecked = settings.Character.AlwaysOnTop;
        ClickThrough.IsChecked = settings.Character.ClickThrough;
        StartWithWindows.IsChecked = settings.Character.StartWithWindows;
        RegisterMct.IsChecked = settings.Character.RegisterMctFileType;
        UserCallName.Text = settings.Character.UserCallName;
        ToggleMascotHotkey.Text = settings.Hotkeys.ToggleMascot;
        OpenChatHotkey.Text = settings.Hotkeys.OpenChat;
        FontFamilyName.Text = settings.Appearance.FontFamily;
        FontSizeValue.Value = settings.Appearance.FontSize;
        EffectDurationValue.Text = settings.Appearance.EffectDurationMs.ToString(CultureInfo.CurrentCulture);
        BalloonOpacityValue.Value = settings.Appearance.BalloonOpacity;
        // Picks the combo item whose Tag equals the stored theme; an unknown value falls back to
        // the first item.
        ThemeValue.SelectedItem = ThemeValue.Items.Cast<ComboBoxItem>().FirstOrDefault(x => Equals(x.Tag, settings.Appearance.Theme))
            ?? ThemeValue.Items[0];
        // Single throws unless exactly one provider has the id "openai"; the model list offers
        // only that provider's models with the "chat" role.
        var openAi = settings.Providers.Single(x => x.Id == "openai");
        ActiveModel.ItemsSource = openAi.Models.Where(x => x.Roles.Contains("chat"));
        // If the stored id is not among those models, nothing is selected and Save keeps the old
        // id.
        ActiveModel.SelectedValue = settings.Ai.ActiveModelId;
        // Reports only whether a key exists; the stored key itself is never put back into the
        // password box.
        ApiKeyStatus.Text = string.IsNullOrWhiteSpace(_secrets.Get("openai")) ? "APIキーは未設定です。" : "APIキーは暗号化して設定済みです。";
        // An unknown effort value falls back to the second item.
        Effort.SelectedItem = Effort.Items.Cast<ComboBoxItem>().FirstOrDefault(x => Equals(x.Tag, settings.Ai.Effort))
            ?? Effort.Items[1];
        MaxOutputTokens.Text = settings.Ai.MaxOutputTokens.ToString(CultureInfo.CurrentCulture);
        HistoryTurns.Text = settings.Ai.HistoryTurns.ToString(CultureInfo.CurrentCulture);
        EnableToolUse.IsChecked = settings.Ai.EnableToolUse;
        EnableFactExtraction.IsChecked = settings.Memory.EnableFactExtraction;
        EnableSummarization.IsChecked = settings.Memory.EnableSummarization;
        RecallLimit.Text = settings.Memory.RecallLimit.ToString(CultureInfo.CurrentCulture);
        RecallTokenBudget.Text = settings.Memory.RecallTokenBudget.ToString(CultureInfo.CurrentCulture);
        StoreRawResponses.IsChecked = settings.Privacy.StoreRawResponses;
        RawRetentionDays.Text = settings.Privacy.RawResponseRetentionDays.ToString(CultureInfo.CurrentCulture);
        TrashRetentionDays.Text = settings.Privacy.TrashRetentionDays.ToString(CultureInfo.CurrentCulture);
        LogRetentionDays.Text = settings.Privacy.AutoDeleteLogsAfterDays.ToString(CultureInfo.CurrentCulture);
        MonthlyLimit.Text = settings.Cost.MonthlyLimitUsd.ToString(CultureInfo.CurrentCulture);
        WarnPercent.Text = settings.Cost.WarnAtPercent.ToString(CultureInfo.CurrentCulture);
        HourlyChime.IsChecked = settings.Events.HourlyChime;
        IdleTalk.IsChecked = settings.Events.IdleTalk;
        IdleTalkInterval.Text = settings.Events.IdleTalkIntervalMinutes.ToString(CultureInfo.CurrentCulture);
        IdleTalkLimit.Text = settings.Events.IdleTalkDailyLimit.ToString(CultureInfo.CurrentCulture);
        // A placeholder line is shown when no permission is granted; otherwise entries are listed
        // as "key: value", sorted by key.
        PluginPermissions.ItemsSource = settings.Plugins.GrantedPermissions.Count == 0
            ? new[] { "許可済みの権限はありません。" }
            : settings.Plugins.GrantedPermissions.OrderBy(x => x.Key).Select(x => $"{x.Key}: {x.Value}").ToArray();
    }

    /// <summary>
    /// Builds the new settings through non-destructive with-copies, so any field without a control
    /// here keeps its previous value.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // With no selection or no Tag, the theme becomes "auto" and the effort becomes "medium".
        var theme = (ThemeValue.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
        var effort = (Effort.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "medium";
        // Null when nothing is selected; then the old model id is kept and the output-token cap
        // falls back to 128000.
        var model = ActiveModel.SelectedItem as ModelSettings;
        // Invalid numeric text keeps the previous value, and out-of-range numbers are clamped. For
        // example, HistoryTurns "500" becomes 200, while "abc" leaves it unchanged.
        _settings = _settings with
        {
            Character = _settings.Character with
            {
                AlwaysOnTop = AlwaysOnTop.IsChecked == true,
                ClickThrough = ClickThrough.IsChecked == true,
                StartWithWindows = StartWithWindows.IsChecked == true,
                RegisterMctFileType = RegisterMct.IsChecked == true,
                UserCallName = NormalizeCallName(UserCallName.Text)
            },
            Hotkeys = _settings.Hotkeys with { ToggleMascot = ToggleMascotHotkey.Text.Trim(), OpenChat = OpenChatHotkey.Text.Trim() },
            Appearance = _settings.Appearance with
            {
                FontFamily = FontFamilyName.Text.Trim(),
                FontSize = FontSizeValue.Value,
                EffectDurationMs = Int(EffectDurationValue, _settings.Appearance.EffectDurationMs, 0, 60000),
                BalloonOpacity = BalloonOpacityValue.Value,
                Theme = theme
            },
            Ai = _settings.Ai with
            {
                ActiveModelId = model?.Id ?? _settings.Ai.ActiveModelId,
                Effort = effort,
                MaxOutputTokens = Int(MaxOutputTokens, _settings.Ai.MaxOutputTokens, 1, model?.MaxOutput ?? 128000),
                HistoryTurns = Int(HistoryTurns, _settings.Ai.HistoryTurns, 0, 200),
                EnableToolUse = EnableToolUse.IsChecked == true
            },
            Memory = _settings.Memory with
            {
                EnableFactExtraction = EnableFactExtraction.IsChecked == true,
                EnableSummarization = EnableSummarization.IsChecked == true,
                RecallLimit = Int(RecallLimit, _settings.Memory.RecallLimit, 0, 100),
                RecallTokenBudget = Int(RecallTokenBudget, _settings.Memory.RecallTokenBudget, 0, 32000)
            },
            Privacy = _settings.Privacy with
            {
                StoreRawResponses = StoreRawResponses.IsChecked == true,
                RawResponseRetentionDays = Int(RawRetentionDays, _settings.Privacy.RawResponseRetentionDays, 0, 3650),
                TrashRetentionDays = Int(TrashRetentionDays, _settings.Privacy.TrashRetentionDays, 0, 90),
                AutoDeleteLogsAfterDays = Int(LogRetentionDays, _settings.Privacy.AutoDeleteLogsAfterDays, 0, 3650)
            },
            Cost = _settings.Cost with
            {
                MonthlyLimitUsd = Double(MonthlyLimit, _settings.Cost.MonthlyLimitUsd, 0, 1000000),
                WarnAtPercent = Int(WarnPercent, _settings.Cost.WarnAtPercent, 1, 100)
            },
            Events = _settings.Events with
            {
                HourlyChime = HourlyChime.IsChecked == true,
                IdleTalk = IdleTalk.IsChecked == true,
                IdleTalkIntervalMinutes = Int(IdleTalkInterval, _settings.Events.IdleTalkIntervalMinutes, 1, 1440),
                IdleTalkDailyLimit = Int(IdleTalkLimit, _settings.Events.IdleTalkDailyLimit, 0, 100)
            }
        };
        // A blank password box means the existing key is kept; the key is overwritten only when
        // something is typed, and the box is cleared after storing.
        if (!string.IsNullOrWhiteSpace(OpenAiApiKey.Password))
        {
            _secrets.Set("openai", OpenAiApiKey.Password.Trim());
            OpenAiApiKey.Clear();
            ApiKeyStatus.Text = "APIキーは暗号化して設定済みです。";
        }
        // Persists before the live objects are updated; the status text warns that some options
        // only take effect on the next start.
        await _store.SaveAsync(_settings);
        // Only these options are pushed to live objects here; values such as hotkeys, fonts and AI
        // limits are just saved.
        _userCallName.Value = _settings.Character.UserCallName;
        _registrar.Apply(_settings.Character.StartWithWindows, _settings.Character.RegisterMctFileType);
        _mascot.Topmost = _settings.Character.AlwaysOnTop;
        _mascot.SetClickThrough(_settings.Character.ClickThrough);
        _balloon.Opacity = _settings.Appearance.BalloonOpacity;
        SaveStatus.Text = "保存しました。一部項目は次回起動から反映されます。";
    }

    /// <summary>
    /// Parses with the current culture, matching how the constructor formatted the value. On
    /// success the result is clamped to [min, max], so "-5" with min 0 gives 0; on failure the
    /// fallback is returned.
    /// </summary>
    private static int Int(TextBox box, int fallback, int min, int max)
        => int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var value)
            ? Math.Clamp(value, min, max)
            : fallback;
    /// <summary>
    /// Same scheme as Int for decimals; the current culture decides the decimal separator, matching
    /// the constructor's ToString(CurrentCulture).
    /// </summary>
    private static double Double(TextBox box, double fallback, double min, double max)
        => double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            ? Math.Clamp(value, min, max)
            : fallback;
    /// <summary>
    /// Trims, removes control characters and truncates to 30 chars. If nothing printable remains,
    /// the default call name is returned.
    /// </summary>
    private static string NormalizeCallName(string value)
    {
        var sanitized = new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "お父さん" : sanitized[..Math.Min(30, sanitized.Length)];
    }
    /// <summary>
    /// Cancelling the close and hiding keeps the window and its state alive so it can be shown
    /// again.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) { e.Cancel = true; Hide(); }
}
