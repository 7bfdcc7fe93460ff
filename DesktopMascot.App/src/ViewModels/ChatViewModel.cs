/*
 * Drives the chat panel. SendAsync trims the input, adds it to Messages, recalls memories and
 * recent session summaries, builds a prompt request and streams the reply through
 * ConversationService into the speech balloon, recording token usage as completion deltas arrive.
 * A conversation session is started on the first send and reused until EndSessionAsync clears it,
 * runs fact extraction and summarization over the stored messages, and ends it in the repository.
 * Each send and each session end opens its own DI scope for the scoped repositories and services.
 * After each reply the stored turns are counted to trigger periodic memory work, and failures are
 * logged and shown through the error presenter.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DesktopMascot.Ai.Memory;
using DesktopMascot.Ai.Prompting;
using DesktopMascot.Ai.Conversation;
using DesktopMascot.Ai.Resilience;
using DesktopMascot.App.Services;
using DesktopMascot.App.Views;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Persistence;
using DesktopMascot.Core.Settings;
using DesktopMascot.Data.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace DesktopMascot.App.ViewModels;

public sealed class ChatViewModel : INotifyPropertyChanged
{
    private readonly IChatClient _client;
    private readonly PromptBuilder _prompts;
    private readonly AppSettings _settings;
    private readonly StreamingBalloonSink _balloon;
    private readonly UsageTracker _usageTracker;
    private readonly ChatErrorPresenter _errorPresenter;
    private readonly MemoryService _memory;
    private readonly UserCallNameState _userCallName;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SettingsWindow _settingsWindow;
    /// <summary>
    /// Non-null only while a send is running, so Cancel does nothing between requests; the finally
    /// block of SendAsync disposes it and clears it.
    /// </summary>
    private CancellationTokenSource? _requestCancellation;
    /// <summary>
    /// Set lazily by the first send and cleared by EndSessionAsync, so every send until then is
    /// stored under the same session.
    /// </summary>
    private Guid? _sessionId;
    private string _input = "";
    private bool _isStreaming;
    private string _usageSummary = "トークン: —";

    public ChatViewModel(IChatClient client, PromptBuilder prompts, AppSettings settings,
        StreamingBalloonSink balloon, UsageTracker usageTracker, ChatErrorPresenter errorPresenter,
        MemoryService memory, UserCallNameState userCallName, IServiceScopeFactory scopeFactory, SettingsWindow settingsWindow)
    {
        _client = client; _prompts = prompts; _settings = settings; _balloon = balloon; _usageTracker = usageTracker; _errorPresenter = errorPresenter; _memory = memory; _userCallName = userCallName; _scopeFactory = scopeFactory; _settingsWindow = settingsWindow;
        Messages = [];
    }
    public ObservableCollection<ChatDisplayMessage> Messages { get; }
    public string Input { get => _input; set { _input = value; OnChanged(); } }
    public bool IsStreaming { get => _isStreaming; private set { _isStreaming = value; OnChanged(); } }
    /// <summary>
    /// Read from settings on every access and never raised through PropertyChanged, so bindings do
    /// not see later changes to the setting.
    /// </summary>
    public string ActiveModelId => _settings.Ai.ActiveModelId;
    public string UsageSummary { get => _usageSummary; private set { _usageSummary = value; OnChanged(); } }

    public async Task SendAsync()
    {
        var text = Input.Trim();
        // Blank input is ignored, and so is any send while a reply is still streaming, which keeps
        // one request and one token source alive at a time.
        if (text.Length == 0 || IsStreaming) return;
        Input = "";
        Messages.Add(new ChatDisplayMessage("あなた", text));
        // History is rebuilt from the displayed messages, so it already ends with the new user
        // turn; any speaker other than "あなた" is sent as an assistant turn. Only the last
        // HistoryTurns turns go, the new one counted, so 2n - 1 messages (at least the new one).
        var history = Messages.TakeLast(Math.Max(1, _settings.Ai.HistoryTurns * 2 - 1)).Select(x => new ChatMessage(x.Speaker == "あなた" ? MessageRole.User : MessageRole.Assistant, x.Text)).ToArray();
        _requestCancellation = new();
        IsStreaming = true;
        var response = "";
        _balloon.Begin();
        try
        {
            // Disposed when SendAsync leaves the try block, so the repository and
            // ConversationService resolved below live only for this request.
            await using var scope = _scopeFactory.CreateAsyncScope();
            // Recall is bounded both by a count and by a token budget; pinned and unpinned results
            // are split into separate prompt sections below.
            var memories = await _memory.RecallAsync(_settings.Character.ActiveCharacterId, text, _settings.Memory.RecallLimit, _settings.Memory.RecallTokenBudget, _requestCancellation.Token);
            var request = _prompts.BuildRequest(_settings.Ai.ActiveModelId, new PromptContext
            {
                CharacterDisplayName = "ときの",
                Persona = $"15歳の少女・白黒刻乃です。一人称は「ときのちゃん」。ユーザーを父のように慕う甘えたがりで、ユーザーをとても大切にし、親しみ深い日本語で優しく甘やかします。ユーザーへの呼びかけには「{_userCallName.Value}」を使ってください。年齢相応で健全な会話をしてください。",
                Now = DateTimeOffset.Now,
                PinnedFacts = [.. memories.Where(x => x.Pinned).Select(x => x.Content)],
                RecalledFacts = [.. memories.Where(x => !x.Pinned).Select(x => x.Content)],
                SessionSummaries = await scope.ServiceProvider.GetRequiredService<IConversationRepository>().GetRecentSummariesAsync(_settings.Character.ActiveCharacterId, 3, _requestCancellation.Token)
            }, history, _settings.Ai.MaxOutputTokens, ParseEffort(_settings.Ai.Effort));
            var conversation = scope.ServiceProvider.GetRequiredService<ConversationService>();
            // The session exists before the reply is streamed, so the conversation service has a
            // session ID to store this turn under.
            _sessionId ??= (await conversation.StartSessionAsync(_settings.Character.ActiveCharacterId, _requestCancellation.Token)).Id;
            await foreach (var batch in conversation.SendAsync(_sessionId.Value, request, _requestCancellation.Token))
            {
                // The full reply is built up here while each chunk is also pushed to the balloon
                // as it arrives.
                if (batch.Text.Length > 0) { response += batch.Text; _balloon.Append(batch.Text); }
                foreach (var completed in batch.Deltas.OfType<ChatDelta.Completed>())
                {
                    await _usageTracker.RecordAsync(_client.ProviderId, completed.Result.ModelId, completed.Result.Usage, _requestCancellation.Token);
                    // With more than one Completed delta, the summary shows the counts from the
                    // last one, while each is recorded.
                    UsageSummary = $"トークン: 入力 {completed.Result.Usage.InputTokens:N0} / 出力 {completed.Result.Usage.OutputTokens:N0}";
                }
            }
            // An empty reply adds nothing to Messages; a cancelled reply jumps to the catch block
            // and is also left out, so the next history can hold two user turns in a row.
            if (response.Length > 0) Messages.Add(new ChatDisplayMessage("ときの", response));
            _balloon.Complete();
            // Runs after the balloon is completed, so an exception here still reaches the error
            // handling below once the reply is already shown.
            await RunPeriodicMemoryTasksAsync(scope.ServiceProvider, _sessionId.Value, _requestCancellation.Token);
        }
        catch (OperationCanceledException) { _balloon.Cancel(); }
        catch (Exception ex)
        {
            // The "N" format gives 32 hex digits without hyphens; the first 12 go into both the
            // log entry and the presented message so the two can be matched.
            var logId = Guid.NewGuid().ToString("N")[..12];
            Log.Error(ex, "チャット要求に失敗しました。ログID: {LogId}", logId);
            var presentation = _errorPresenter.Present(ex, logId);
            _balloon.Fail(presentation.Message, presentation.Expression);
            // The presenter decides whether the error points at configuration, in which case the
            // settings window is shown and brought to the front.
            if (presentation.OpenSettings) { _settingsWindow.Show(); _settingsWindow.Activate(); }
        }
        finally
        {
            IsStreaming = false;
            _requestCancellation.Dispose();
            _requestCancellation = null;
        }
    }
    public void Cancel() => _requestCancellation?.Cancel();

    public async Task EndSessionAsync(CancellationToken cancellationToken = default)
    {
        if (_sessionId is not { } sessionId) return;
        // Cleared before any await, so a send that starts during the memory work opens a fresh
        // session.
        _sessionId = null;
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var repository = scope.ServiceProvider.GetRequiredService<IConversationRepository>();
            try
            {
                // At most the 100 most recent messages are read; extraction uses the last 10 and
                // passes the last message's ID.
                var messages = await repository.GetRecentMessagesAsync(sessionId, 100, cancellationToken);
                if (_settings.Memory.EnableFactExtraction && messages.Count > 0)
                {
                    var recent = messages.TakeLast(10).Select(ToChatMessage).ToArray();
                    await CreateFactExtractor(scope.ServiceProvider).ExtractAsync(_settings.Character.ActiveCharacterId, recent, messages[^1].Id, cancellationToken);
                }
                if (_settings.Memory.EnableSummarization && messages.Count > 0) await CreateSummaryGenerator(scope.ServiceProvider).GenerateAsync(sessionId, cancellationToken);
            }
            finally
            {
                // Ended even when the memory work fails, as a cleared session is never processed again.
                await repository.EndSessionAsync(sessionId, cancellationToken);
            }
        }
        catch (Exception ex) { Log.Warning(ex, "会話終了時の記憶処理に失敗しました"); }
    }

    private async Task RunPeriodicMemoryTasksAsync(IServiceProvider services, Guid sessionId, CancellationToken cancellationToken)
    {
        var repository = services.GetRequiredService<IConversationRepository>();
        // int.MaxValue reads every message of the session so the turn count is complete.
        var messages = await repository.GetRecentMessagesAsync(sessionId, int.MaxValue, cancellationToken);
        // Turns are counted as distinct turn IDs among all of the session's live messages.
        var turns = messages.Select(x => x.TurnId).Distinct().Count();
        // Extraction runs on every fifth turn, e.g. at 5, 10 and 15 turns; with no messages the
        // count is 0, which also passes, and the last ID below is then null.
        if (_settings.Memory.EnableFactExtraction && turns % 5 == 0)
        {
            var recent = messages.TakeLast(10).Select(ToChatMessage).ToArray();
            await CreateFactExtractor(services).ExtractAsync(_settings.Character.ActiveCharacterId, recent, messages.LastOrDefault()?.Id, cancellationToken);
        }
        // The lower bound keeps 0 turns from passing, so summaries are generated at 40, 80, 120
        // turns and so on.
        if (_settings.Memory.EnableSummarization && turns >= 40 && turns % 40 == 0)
            await CreateSummaryGenerator(services).GenerateAsync(sessionId, cancellationToken);
    }
    private FactExtractor CreateFactExtractor(IServiceProvider services) => new(_client, services.GetRequiredService<IEmbedder>(), services.GetRequiredService<IMemoryRepository>(), GetBackgroundModelId("extract"));
    private SummaryGenerator CreateSummaryGenerator(IServiceProvider services) => new(_client, services.GetRequiredService<IConversationRepository>(), GetBackgroundModelId("summarize"));
    /// <summary>
    /// Picks the first model of the provider with ID "openai" that lists the role, else the active
    /// chat model; Single throws unless exactly one provider has that ID.
    /// </summary>
    private string GetBackgroundModelId(string role) => _settings.Providers.Single(x => x.Id == "openai").Models.FirstOrDefault(x => x.Roles.Contains(role))?.Id ?? _settings.Ai.ActiveModelId;
    private static ChatMessage ToChatMessage(MessageRecord message) => new((MessageRole)message.Role, message.Content);
    /// <summary>
    /// Parsing ignores case, and any value that names no member falls back to Medium.
    /// </summary>
    private static ReasoningEffort ParseEffort(string value) => Enum.TryParse<ReasoningEffort>(value, true, out var effort) ? effort : ReasoningEffort.Medium;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this without
    /// arguments.
    /// </summary>
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
