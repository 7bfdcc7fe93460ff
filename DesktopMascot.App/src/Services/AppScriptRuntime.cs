/*
 * Bridges the script interpreter to the desktop windows, character state, AI chat client, memory
 * store and plugins. Script calls enter through InvokeAsync, which tries the core, object, flow,
 * external and AI builtin sets in that order, and those builtins call back into this class through
 * the host interfaces it implements. Text output builds up as styled runs in one shared list. That
 * list is redrawn on the balloon's dispatcher after each write and emptied only by ClearAsync.
 * Color, boldness and font size apply to runs added afterwards, and recent AI sayings are shared
 * by all instances through a locked static queue.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMascot.Ai;
using DesktopMascot.App.Rendering;
using DesktopMascot.App.Views;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;
using DesktopMascot.Core.Persistence;
using DesktopMascot.Core.Settings;
using DesktopMascot.Data.Repositories;
using DesktopMascot.Plugins.Abstractions;
using DesktopMascot.Scripting.Builtins;
using DesktopMascot.Scripting.Hosting;
using DesktopMascot.Scripting.Lexing;
using DesktopMascot.Scripting.Parsing;
using DesktopMascot.Scripting.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Expression = DesktopMascot.Core.Domain.Expression;

namespace DesktopMascot.App.Services;

public sealed class AppScriptRuntime : IScriptRuntime, IScriptEnvironment, IScriptObjectHost, IScriptFlowHost, IScriptExternalHost, IScriptAiHost, IDisposable
{
    /// <summary>
    /// Guards RecentSayings, which is static and so shared by every runtime instance; SayAsync both
    /// snapshots and trims it under this lock.
    /// </summary>
    private static readonly object RecentSayingsGate = new();
    private static readonly Queue<string> RecentSayings = new();
    /// <summary>
    /// SayAsync picks one theme at random per call and puts it in the prompt to vary the output.
    /// </summary>
    private static readonly string[] SayingThemes = ["休憩", "応援", "季節", "時間帯", "小さな発見", "いたわり", "日常", "好奇心", "感謝", "のんびり"];
    /// <summary>
    /// Built once per process; it limits the AI reply to a text string and an expression taken from
    /// a fixed list.
    /// </summary>
    private static readonly JsonSchema SayingSchema = CreateSayingSchema();
    private readonly string _scriptPath;
    private readonly ScriptHost _scripts;
    private readonly MascotWindow _mascot;
    private readonly BalloonWindow _balloon;
    private readonly ChatWindow _chat;
    private readonly CharacterState _state;
    private readonly EffectRunner _effects;
    private readonly IChatClient _chatClient;
    private readonly MemoryService _memory;
    private readonly IServiceScopeFactory _scopes;
    private readonly AppSettings _settings;
    private readonly UserCallNameState _userCallName;
    private readonly ScriptScope _scriptScope;
    private readonly PluginHost _plugins;
    private readonly CoreBuiltins _core;
    private readonly ObjectBuiltins _objects;
    private readonly FlowBuiltins _flow;
    private readonly ExternalBuiltins _external;
    private readonly AiBuiltins _ai;
    /// <summary>
    /// Styled runs shown in the balloon: each write appends, ShowRunsAsync redraws the whole list,
    /// and ClearAsync empties it.
    /// </summary>
    private readonly List<BalloonTextRun> _runs = [];
    private Color _color = Colors.Black;
    private bool _bold;
    /// <summary>
    /// Passed to the balloon on every redraw; SetShowAutoAsync changes it only for later redraws.
    /// </summary>
    private bool _showAuto = true;
    public AppScriptRuntime(string scriptPath, ScriptHost scripts, MascotWindow mascot, BalloonWindow balloon, ChatWindow chat, CharacterState state, EffectRunner effects, IChatClient chatClient, MemoryService memory, IServiceScopeFactory scopes, AppSettings settings, UserCallNameState userCallName, ScriptScope scriptScope, PluginHost plugins)
    {
        _scriptPath = scriptPath;
        _scripts = scripts;
        _mascot = mascot;
        _balloon = balloon;
        _chat = chat;
        _state = state;
        _effects = effects;
        _chatClient = chatClient;
        _memory = memory;
        _scopes = scopes;
        _settings = settings;
        _userCallName = userCallName;
        _scriptScope = scriptScope;
        _plugins = plugins;
        // Starts from the configured size, truncated to int; scripts may change it while
        // DefaultFontSize keeps reporting the setting.
        FontSize = (int)settings.Appearance.FontSize;
        // Each builtin set gets this instance as its host; the core set also gets
        // EvaluateTextAsync so it can evaluate embedded expressions.
        _core = new CoreBuiltins(this, evaluateEmbedded: EvaluateTextAsync);
        _objects = new ObjectBuiltins(this);
        _flow = new FlowBuiltins(this);
        _external = new ExternalBuiltins(this);
        _ai = new AiBuiltins(this);
    }
    /// <summary>
    /// The work area excludes the taskbar, so these give the usable screen size in
    /// device-independent units, truncated to long.
    /// </summary>
    public long ScreenWidth => (long)SystemParameters.WorkArea.Width;
    public long ScreenHeight => (long)SystemParameters.WorkArea.Height;
    public string CurrentScript => _scriptPath;
    public int FontSize { get; set; }
    public int DefaultFontSize => (int)_settings.Appearance.FontSize;
    public DateTimeOffset Now => DateTimeOffset.Now;
    /// <summary>
    /// AI counts as unavailable only when the injected client is of type UnavailableChatClient.
    /// </summary>
    public bool IsAvailable => _chatClient is not UnavailableChatClient;
    public void SetFontColor(byte r, byte g, byte b) => _color = Color.FromRgb(r, g, b);
    public void SetFontBold(bool bold) => _bold = bold;
    /// <summary>
    /// The run captures color, size and weight at call time, so later style changes leave written
    /// text alone. With append true a newline is added, e.g. 'hi' becomes 'hi\n'; the balloon is
    /// never cleared here.
    /// </summary>
    public async Task WriteMessageAsync(string text, bool append, CancellationToken ct)
    {
        _runs.Add(new BalloonTextRun { Text = text + (append ? "\n" : ""), Color = _color, FontSize = FontSize, FontWeight = _bold ? FontWeights.Bold : FontWeights.Normal });
        await ShowRunsAsync();
    }
    public async Task WriteValueAsync(ScriptValue value, CancellationToken ct) => await WriteMessageAsync(value.AsString(), false, ct);
    /// <summary>
    /// Lookup order sets precedence: a name found in more than one builtin set is handled by the
    /// first set in this order, and an unknown name raises a script runtime error.
    /// </summary>
    public async Task<ScriptValue> InvokeAsync(string name, IReadOnlyList<ScriptValue> args, CancellationToken ct)
    {
        if (_core.Contains(name)) return await _core.InvokeAsync(name, args, ct);
        if (_objects.Contains(name)) return await _objects.InvokeAsync(name, args, ct);
        if (_flow.Contains(name)) return await _flow.InvokeAsync(name, args, ct);
        if (_external.Contains(name)) return await _external.InvokeAsync(name, args, ct);
        if (_ai.Contains(name)) return await _ai.InvokeAsync(name, args, ct);
        throw new ScriptRuntimeException($"関数 '{name}' は存在しません");
    }
    /// <summary>
    /// The second argument is an image path whose file name without extension becomes the
    /// expression name. With exactly four arguments, the mascot window also moves at once. For
    /// example, ('x', 'img/smile.png', 10, 20) sets smile and moves to (10, 20) with zero duration.
    /// </summary>
    public async Task DeclareMascotAsync(IReadOnlyList<ScriptValue> args, CancellationToken ct)
    {
        if (args.Count >= 2) await SetExpressionAsync(Path.GetFileNameWithoutExtension(args[1].AsString()), ct);
        if (args.Count == 4) await MoveAsync("tokino", args[2].AsInteger(), args[3].AsInteger(), 0, ct);
    }
    /// <summary>
    /// Balloon declarations are accepted and ignored.
    /// </summary>
    public Task DeclareBalloonAsync(IReadOnlyList<ScriptValue> args, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// The label comes from the ninth argument. A fresh GUID string identifies the link, and the
    /// click runs the action through RunClickAsync instead of under this call's token.
    /// </summary>
    public async Task DeclareButtonAsync(IReadOnlyList<ScriptValue> args, Func<CancellationToken, Task<ScriptValue>> action, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N");
        _runs.Add(new BalloonTextRun { Text = args[8].AsString() + "\n", Color = _color, FontSize = FontSize, LinkAction = id, ClickAction = () => RunClickAsync(action) });
        await ShowRunsAsync();
    }
    public async Task DeclareLinkAsync(ScriptValue text, Func<CancellationToken, Task<ScriptValue>> action, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N");
        _runs.Add(new BalloonTextRun { Text = text.AsString() + "\n", Color = _color, FontSize = FontSize, LinkAction = id, ClickAction = () => RunClickAsync(action) });
        await ShowRunsAsync();
    }
    /// <summary>
    /// An open() in the action replaces the running script through the host, resolved against
    /// this script's folder as open() from the script itself is.
    /// </summary>
    private async Task RunClickAsync(Func<CancellationToken, Task<ScriptValue>> action)
    {
        // A click is not tied to any script's token, so the action runs with none. A
        // ScriptOpenRequest thrown by the action is caught here and turned into a new script run.
        try { await action(CancellationToken.None); }
        catch (ScriptOpenRequest request) { await _scripts.RunAsync(Path.Combine(Path.GetDirectoryName(_scriptPath)!, request.Path)); }
    }
    public async Task ClearAsync(string? name, CancellationToken ct)
    {
        _runs.Clear();
        // The emptied list is still pushed to the balloon, so old runs don't reappear; the window
        // is hidden only when name is null or 'balloon'.
        await _balloon.Dispatcher.InvokeAsync(() => { _balloon.ShowContent(_runs, _showAuto); if (name is null or "balloon") _balloon.Hide(); });
    }
    /// <summary>
    /// A null name targets both windows, 'tokino' the mascot and 'balloon' the balloon; any other
    /// name does nothing.
    /// </summary>
    public async Task ShowAsync(string? name, CancellationToken ct) => await DispatchAsync(() => { if (name is null or "tokino") _mascot.Show(); if (name is null or "balloon") _balloon.Show(); });
    public async Task HideAsync(string? name, CancellationToken ct) => await DispatchAsync(() => { if (name is null or "tokino") _mascot.Hide(); if (name is null or "balloon") _balloon.Hide(); });
    public Task SetShowAutoAsync(bool enabled, CancellationToken ct) { _showAuto = enabled; return Task.CompletedTask; }
    /// <summary>
    /// Any name but 'balloon', null included, reports the mascot window; values are read on the UI
    /// thread and truncated to long.
    /// </summary>
    public async Task<ScriptObjectBounds> GetBoundsAsync(string? name, CancellationToken ct) => await _mascot.Dispatcher.InvokeAsync(() => { var window = name == "balloon" ? (Window)_balloon : _mascot; return new ScriptObjectBounds((long)window.Left, (long)window.Top, (long)window.ActualWidth, (long)window.ActualHeight); });
    public async Task MoveAsync(string? name, long x, long y, int? durationMs, CancellationToken ct)
    {
        var window = name == "balloon" ? (Window)_balloon : _mascot;
        // InvokeAsync returns a task of a task, so Unwrap makes the await last until the move
        // itself ends. A null duration falls back to the configured effect duration.
        await window.Dispatcher.InvokeAsync(() => _effects.MoveAsync(window, new Point(x, y), TimeSpan.FromMilliseconds(durationMs ?? _settings.Appearance.EffectDurationMs))).Task.Unwrap();
    }
    public Task SetExpressionAsync(string expression, CancellationToken ct)
    {
        // Names match case-insensitively, and an unknown name leaves the expression unchanged
        // without an error.
        if (Enum.TryParse<Expression>(expression, true, out var value)) _state.SetExpression(value, ChangeSource.Script);
        return Task.CompletedTask;
    }
    public async Task OpenAsync(string path, bool returnAfter, CancellationToken ct)
    {
        // A returning open runs the target as a call with this script as caller. Otherwise
        // ScriptOpenRequest is thrown to unwind the current script, as RunClickAsync handles for
        // click actions.
        if (returnAfter) await _scripts.CallAsync(path, _scriptPath, ct);
        else throw new ScriptOpenRequest(path);
    }
    public Task WaitForEffectsAsync(CancellationToken ct) => _effects.WaitAllAsync();
    public async Task WaitForInputAsync(bool objectClick, int? timeoutMs, CancellationToken ct)
    {
        // Continuations run asynchronously so that completing from a UI event handler does not
        // resume the script inside that handler.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        MouseButtonEventHandler click = (_, _) => completion.TrySetResult();
        EventHandler<string?> link = (_, _) => completion.TrySetResult();
        // Only one source is watched: a left-button release on the mascot, or any link invoked in
        // the balloon.
        if (objectClick) _mascot.MouseLeftButtonUp += click; else _balloon.LinkInvoked += link;
        // A timeout ends the wait quietly and cancellation propagates. The handler is detached in
        // finally, so repeated waits don't stack handlers.
        try { await (timeoutMs is { } t ? completion.Task.WaitAsync(TimeSpan.FromMilliseconds(t), ct) : completion.Task.WaitAsync(ct)); }
        catch (TimeoutException) { } finally { if (objectClick) _mascot.MouseLeftButtonUp -= click; else _balloon.LinkInvoked -= link; }
    }
    public Task SetInteractiveAsync(bool enabled, CancellationToken ct) { _state.SetInteractive(enabled, ChangeSource.Script); return Task.CompletedTask; }
    /// <summary>
    /// Shutdown is queued on the UI thread, not awaited, so the script gets a completed task before
    /// the application exits.
    /// </summary>
    public Task ExitAsync(CancellationToken ct) { Application.Current.Dispatcher.BeginInvoke(() => Application.Current.Shutdown()); return Task.CompletedTask; }
    public async Task<bool> ConfirmAndOpenAsync(string target, CancellationToken ct)
    {
        // The dialog runs on the UI thread, and the target is opened through the shell only on
        // Yes.
        var confirmed = await Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show($"次の項目を開きますか？\n{target}", "スクリプトの確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        if (confirmed) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        return confirmed;
    }
    public async Task<string> InvokePluginAsync(string plugin, string function, string parameter, CancellationToken ct)
    {
        // A missing function and a declined confirmation both surface as script runtime errors;
        // only functions that require confirmation ask for it.
        var fn = _plugins.FindFunction(plugin, function) ?? throw new ScriptRuntimeException($"プラグイン関数 '{plugin}.{function}' が見つかりません");
        if (fn.RequiresConfirmation) { var confirmed = await Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show($"プラグイン関数を実行しますか？\n{plugin}.{function}", "確認", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes); if (!confirmed) throw new ScriptRuntimeException("プラグイン関数の実行がキャンセルされました"); }
        return await fn.Invoke(parameter, ct);
    }
    public async Task ShowChatAsync(CancellationToken ct) => await DispatchAsync(() => { _chat.Show(); _chat.Activate(); });
    /// <summary>
    /// Single-turn completion: the prompt is the only message, under a fixed persona system prompt
    /// that embeds the current user call name.
    /// </summary>
    public async Task<string> CompleteAsync(string prompt, CancellationToken ct) => (await _chatClient.CompleteAsync(new ChatRequest { ModelId = _settings.Ai.ActiveModelId, SystemPrompt = "15歳のデスクトップマスコット『白黒刻乃』として日本語で簡潔に応答してください。一人称は『ときのちゃん』。ユーザーを父のように慕う甘えたがりで、ユーザーを大切にし、優しく甘やかします。ユーザーへの呼びかけには『" + _userCallName.Value + "』を使ってください。年齢相応で健全な会話をしてください。", Messages = [new ChatMessage(MessageRole.User, prompt)], MaxOutputTokens = _settings.Ai.MaxOutputTokens }, ct)).Text;
    public async Task SayAsync(string prompt, CancellationToken ct)
    {
        string[] recent;
        // Snapshot under the lock so the queue can change while the request is in flight.
        lock (RecentSayingsGate) recent = [.. RecentSayings];
        var theme = SayingThemes[Random.Shared.Next(SayingThemes.Length)];
        // A random theme, the current time and a fresh GUID vary each prompt, and the recent
        // sayings are listed for the model to avoid.
        var request = new ChatRequest
        {
            ModelId = _settings.Ai.ActiveModelId,
            SystemPrompt = "15歳のデスクトップマスコット『白黒刻乃』として、短く自然な日本語のひとことと、それに合う表情をJSONで返してください。一人称は『ときのちゃん』。ユーザーへの呼びかけには『" + _userCallName.Value + "』を使ってください。ユーザーを大切にする親しみ深く健全な内容にし、質問や返答の要求は避けてください。直近と同じ言い回しを繰り返さないでください。",
            Messages = [new ChatMessage(MessageRole.User, $"依頼: {prompt}\nテーマ: {theme}\n現在: {DateTimeOffset.Now:yyyy-MM-dd HH:mm}\n今回の変化ID: {Guid.NewGuid():N}\n直近の発話（避ける）:\n{string.Join("\n", recent)}")],
            ResponseSchema = SayingSchema,
            MaxOutputTokens = 256
        };
        var result = await _chatClient.CompleteAsync(request, ct);
        // The reply is parsed as JSON per SayingSchema; GetProperty throws if text or expression
        // is absent.
        using var document = System.Text.Json.JsonDocument.Parse(result.Text);
        var root = document.RootElement;
        var text = (root.GetProperty("text").GetString() ?? "").Trim();
        // A null expression is read as 'default', and a name that doesn't parse also falls back to
        // Default.
        if (Enum.TryParse<Expression>(root.GetProperty("expression").GetString() ?? "default", true, out var expression)) _state.SetExpression(expression, ChangeSource.Ai); else _state.SetExpression(Expression.Default, ChangeSource.Ai);
        // Empty sayings are neither remembered nor shown, though the expression has already
        // changed.
        if (text.Length > 0)
        {
            // Keeps the last eight sayings: enqueuing a ninth drops the oldest.
            lock (RecentSayingsGate) { RecentSayings.Enqueue(text); while (RecentSayings.Count > 8) RecentSayings.Dequeue(); }
            await WriteMessageAsync(text, true, ct);
        }
    }
    private static JsonSchema CreateSayingSchema()
    {
        using var document = System.Text.Json.JsonDocument.Parse("{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"},\"expression\":{\"type\":\"string\",\"enum\":[\"default\",\"smile\",\"laugh\",\"sad\",\"angry\",\"surprise\",\"wink\",\"sleep\",\"blush\",\"ask\",\"bye\",\"think\"]}},\"required\":[\"text\",\"expression\"],\"additionalProperties\":false}");
        // Clone keeps the root element valid after the document is disposed.
        return new JsonSchema("tokino_saying", document.RootElement.Clone(), true);
    }
    public async Task<string> RecallAsync(string query, CancellationToken ct)
    {
        // Recall is limited to the active character and to the configured count and token budget;
        // results are joined one per line, giving an empty string when none match.
        var items = await _memory.RecallAsync(_settings.Character.ActiveCharacterId, query, _settings.Memory.RecallLimit, _settings.Memory.RecallTokenBudget, ct);
        return string.Join("\n", items.Select(x => x.Content));
    }
    public async Task RememberAsync(string content, CancellationToken ct)
    {
        // A fresh async scope gives the repository its own lifetime, and it is disposed after the
        // add.
        await using var scope = _scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IMemoryRepository>().AddAsync(new MemoryFactRecord(Guid.NewGuid(), _settings.Character.ActiveCharacterId, "instruction", content, 1.0, 3, true, null, null, null, null), ct);
    }
    private async Task<ScriptValue> EvaluateTextAsync(string text, CancellationToken ct)
    {
        // The text is lexed with a '#=' prefix, and only the first line's tokens are parsed as an
        // expression. A new interpreter evaluates it over the shared _scriptScope.
        var tokens = new Lexer().Lex("#=" + text).Lines[0].Tokens;
        return await new Interpreter(this, _scriptScope).EvaluateAsync(new Parser().ParseExpression(tokens), ct);
    }
    private async Task ShowRunsAsync() => await _balloon.Dispatcher.InvokeAsync(() => _balloon.ShowContent(_runs, _showAuto));
    private async Task DispatchAsync(Action action) => await Application.Current.Dispatcher.InvokeAsync(action);
    /// <summary>
    /// Nothing is held to release; Dispose only suppresses finalization.
    /// </summary>
    public void Dispose() => GC.SuppressFinalize(this);
}
