/*
 * Implements the script runtime's host interfaces for tests. Builtin calls are routed through five
 * builtin groups, and balloon output goes to a StringBuilder. Every other host action is logged as
 * a "name:args" string in Calls. Declared button and link actions are kept in Actions so a test
 * can run them afterwards. Screen size, bounds, clock and AI answers are fixed values, so
 * assertions can compare exact strings.
 */
using System.Text;
using DesktopMascot.Scripting.Builtins;
using DesktopMascot.Scripting.Hosting;
using DesktopMascot.Scripting.Lexing;
using DesktopMascot.Scripting.Parsing;
using DesktopMascot.Scripting.Runtime;

namespace DesktopMascot.Tests.Scripting;

/// <summary>
/// Stands in for the WPF AppScriptRuntime: the same five builtin groups in the same order, with
/// balloon text and host calls written to a shared log instead of windows.
/// </summary>
public sealed class RecordingRuntime : IScriptRuntime, IScriptEnvironment, IScriptObjectHost, IScriptFlowHost, IScriptExternalHost, IScriptAiHost
{
    private readonly ScriptHost? _scripts;
    private readonly ScriptScope _scope;
    private readonly CoreBuiltins _core;
    private readonly ObjectBuiltins _objects;
    private readonly FlowBuiltins _flow;
    private readonly ExternalBuiltins _external;
    private readonly AiBuiltins _ai;

    /// <summary>
    /// The balloon builder and scope can be passed in so that several runtimes, one per script in a
    /// call or open chain, write to one output and share variables; otherwise each runtime gets its
    /// own.
    /// </summary>
    public RecordingRuntime(string scriptPath = "test.mct", ScriptHost? scripts = null, ScriptScope? scope = null, StringBuilder? balloon = null)
    {
        Balloon = balloon ?? new();
        CurrentScript = scriptPath;
        _scripts = scripts;
        _scope = scope ?? new ScriptScope();
        // CoreBuiltins gets the embedded-evaluation callback so it can evaluate expression text
        // through this runtime and its scope.
        _core = new CoreBuiltins(this, EvaluateTextAsync);
        _objects = new ObjectBuiltins(this);
        _flow = new FlowBuiltins(this);
        _external = new ExternalBuiltins(this);
        _ai = new AiBuiltins(this);
    }

    public StringBuilder Balloon { get; }
    public List<string> Calls { get; } = [];
    /// <summary>
    /// Button and link actions in declaration order; a test invokes Actions[i] to run the script
    /// code bound to the i-th declared one.
    /// </summary>
    public List<Func<CancellationToken, Task<ScriptValue>>> Actions { get; } = [];

    public long ScreenWidth => 1920;
    public long ScreenHeight => 1080;
    public string CurrentScript { get; }
    public int FontSize { get; set; } = 14;
    public int DefaultFontSize => 14;
    /// <summary>
    /// A fixed clock, so anything reading the time gives the same output on every run.
    /// </summary>
    public DateTimeOffset Now => new(2026, 5, 3, 9, 5, 0, TimeSpan.FromHours(9));
    public bool IsAvailable => true;

    public Task WriteMessageAsync(string text, bool appendNewLine, CancellationToken cancellationToken)
    {
        Balloon.Append(text).Append(appendNewLine ? "\n" : "");
        return Task.CompletedTask;
    }

    public Task WriteValueAsync(ScriptValue value, CancellationToken cancellationToken) => WriteMessageAsync(value.AsString(), false, cancellationToken);

    /// <summary>
    /// Groups are tried in a fixed order and the first whose Contains accepts the name handles the
    /// call, so a name known to two groups always goes to the earlier one; an unknown name raises a
    /// ScriptRuntimeException.
    /// </summary>
    public async Task<ScriptValue> InvokeAsync(string name, IReadOnlyList<ScriptValue> arguments, CancellationToken cancellationToken)
    {
        if (_core.Contains(name)) return await _core.InvokeAsync(name, arguments, cancellationToken);
        if (_objects.Contains(name)) return await _objects.InvokeAsync(name, arguments, cancellationToken);
        if (_flow.Contains(name)) return await _flow.InvokeAsync(name, arguments, cancellationToken);
        if (_external.Contains(name)) return await _external.InvokeAsync(name, arguments, cancellationToken);
        if (_ai.Contains(name)) return await _ai.InvokeAsync(name, arguments, cancellationToken);
        throw new ScriptRuntimeException($"関数 '{name}' は存在しません");
    }

    public Task DeclareMascotAsync(IReadOnlyList<ScriptValue> arguments, CancellationToken cancellationToken) => Record("mascot", arguments.Select(x => x.AsString()));
    public Task DeclareBalloonAsync(IReadOnlyList<ScriptValue> arguments, CancellationToken cancellationToken) => Record("balloon", arguments.Select(x => x.AsString()));

    public Task DeclareButtonAsync(IReadOnlyList<ScriptValue> arguments, Func<CancellationToken, Task<ScriptValue>> action, CancellationToken cancellationToken)
    {
        Actions.Add(action);
        // The label is the ninth argument; in the tests, #button(0, 0, 10, 10, "a", "b", "c", "d",
        // "押す") logs "button:押す".
        return Record("button", [arguments[8].AsString()]);
    }

    public Task DeclareLinkAsync(ScriptValue text, Func<CancellationToken, Task<ScriptValue>> action, CancellationToken cancellationToken)
    {
        Actions.Add(action);
        return Record("link", [text.AsString()]);
    }

    public void SetFontColor(byte r, byte g, byte b) => Calls.Add($"color:{r},{g},{b}");
    public void SetFontBold(bool bold) => Calls.Add($"bold:{bold}");
    public Task ClearAsync(string? name, CancellationToken cancellationToken) => Record("clear", [name]);
    public Task ShowAsync(string? name, CancellationToken cancellationToken) => Record("show", [name]);
    public Task HideAsync(string? name, CancellationToken cancellationToken) => Record("hide", [name]);
    public Task SetShowAutoAsync(bool enabled, CancellationToken cancellationToken) => Record("showAuto", [enabled.ToString()]);
    public Task<ScriptObjectBounds> GetBoundsAsync(string? name, CancellationToken cancellationToken) => Task.FromResult(new ScriptObjectBounds(10, 20, 300, 400));
    public Task MoveAsync(string? name, long x, long y, int? durationMs, CancellationToken cancellationToken) => Record("move", [name, x.ToString(), y.ToString(), durationMs?.ToString()]);
    public Task SetExpressionAsync(string expression, CancellationToken cancellationToken) => Record("expression", [expression]);

    /// <summary>
    /// With returnAfter the target runs through the host with this script as caller, and control
    /// comes back here when it ends; this needs a ScriptHost from the constructor. Otherwise
    /// ScriptOpenRequest unwinds the current script so the target replaces it.
    /// </summary>
    public async Task OpenAsync(string path, bool returnAfter, CancellationToken cancellationToken)
    {
        if (returnAfter) await _scripts!.CallAsync(path, CurrentScript, cancellationToken);
        else throw new ScriptOpenRequest(path);
    }

    public Task WaitForEffectsAsync(CancellationToken cancellationToken) => Record("waitEffects", []);
    /// <summary>Input comes at once, or not before a given timeout ends the wait.</summary>
    public async Task WaitForInputAsync(bool objectClick, int? timeoutMs, CancellationToken cancellationToken)
    {
        await Record(objectClick ? "waitClick" : "waitLink", [timeoutMs?.ToString()]);
        // A null timeout becomes a zero delay, so the wait ends at once; cancelling the token ends
        // a pending delay with a TaskCanceledException, which is how a rerun stops a waiting
        // script.
        await Task.Delay(timeoutMs ?? 0, cancellationToken);
    }
    public Task SetInteractiveAsync(bool enabled, CancellationToken cancellationToken) => Record("interactive", [enabled.ToString()]);
    public Task ExitAsync(CancellationToken cancellationToken) => Record("exit", []);

    public async Task<bool> ConfirmAndOpenAsync(string target, CancellationToken cancellationToken)
    {
        await Record("shell", [target]);
        return true;
    }

    public Task<string> InvokePluginAsync(string plugin, string function, string parameter, CancellationToken cancellationToken) => Task.FromResult($"{plugin}.{function}({parameter})");
    public Task ShowChatAsync(CancellationToken cancellationToken) => Record("chat", []);
    public Task<string> CompleteAsync(string prompt, CancellationToken cancellationToken) => Task.FromResult("AI:" + prompt);
    public Task SayAsync(string prompt, CancellationToken cancellationToken) => WriteMessageAsync("AI:" + prompt, true, cancellationToken);
    public Task<string> RecallAsync(string query, CancellationToken cancellationToken) => Task.FromResult("recalled:" + query);
    public Task RememberAsync(string content, CancellationToken cancellationToken) => Record("remember", [content]);

    /// <summary>The same embedded evaluation as AppScriptRuntime.EvaluateTextAsync.</summary>
    private async Task<ScriptValue> EvaluateTextAsync(string text, CancellationToken cancellationToken)
    {
        var tokens = new Lexer().Lex("#=" + text).Lines[0].Tokens;
        return await new Interpreter(this, _scope).EvaluateAsync(new Parser().ParseExpression(tokens), cancellationToken);
    }

    private Task Record(string name, IEnumerable<string?> arguments)
    {
        // Arguments are comma-joined with null written as "null", so MoveAsync("a", 5, 6, null)
        // logs "move:a,5,6,null".
        Calls.Add(name + ":" + string.Join(",", arguments.Select(x => x ?? "null")));
        return Task.CompletedTask;
    }
}
