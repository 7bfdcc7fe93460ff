/*
 * Maps the script's flow functions onto IScriptFlowHost: each case checks the argument count,
 * awaits the host call and returns 0, so the script goes on only after the host's task completes.
 * Names outside Contains fail as unknown functions.
 */
using DesktopMascot.Scripting.Runtime;
using static DesktopMascot.Scripting.Builtins.ArgumentCount;

namespace DesktopMascot.Scripting.Builtins;

/// <summary>Script transitions, waits and the end of the program.</summary>
public interface IScriptFlowHost
{
    /// <summary>returnAfter runs the script and comes back; otherwise it replaces the running one.</summary>
    Task OpenAsync(string path, bool returnAfter, CancellationToken cancellationToken);
    Task WaitForEffectsAsync(CancellationToken cancellationToken);
    /// <summary>objectClick waits for a click on the mascot, otherwise for a balloon link.</summary>
    Task WaitForInputAsync(bool objectClick, int? timeoutMs, CancellationToken cancellationToken);
    Task SetInteractiveAsync(bool enabled, CancellationToken cancellationToken);
    Task ExitAsync(CancellationToken cancellationToken);
}

public sealed class FlowBuiltins
{
    private readonly IScriptFlowHost host;

    public FlowBuiltins(IScriptFlowHost host) => this.host = host;

    public bool Contains(string name)
        => name is "open" or "call" or "waitEffects" or "waitClick" or "waitLink" or "interactive" or "exit";

    public async Task<ScriptValue> InvokeAsync(
        string name,
        IReadOnlyList<ScriptValue> args,
        CancellationToken cancellationToken = default)
    {
        switch (name)
        {
            // open and call share one path and differ only in returnAfter: call comes back to this
            // script, open replaces it.
            case "open" or "call":
                Require(name, args, 1);
                await host.OpenAsync(args[0].AsString(), name == "call", cancellationToken);
                return ScriptValue.From(0L);
            case "waitEffects":
                Require(name, args, 0);
                await host.WaitForEffectsAsync(cancellationToken);
                return ScriptValue.From(0L);
            case "waitClick" or "waitLink":
                Require(name, args, 0, 1);
                // Both waits take zero or one argument: waitClick(3000) waits for a mascot click
                // with a 3000 ms timeout, while waitLink() passes null and leaves the timeout to
                // the host.
                await host.WaitForInputAsync(name == "waitClick", args.Count == 1 ? (int)args[0].AsInteger() : null, cancellationToken);
                return ScriptValue.From(0L);
            case "interactive":
                Require(name, args, 1);
                await host.SetInteractiveAsync(args[0].AsBoolean(), cancellationToken);
                return ScriptValue.From(0L);
            case "exit":
                Require(name, args, 0);
                await host.ExitAsync(cancellationToken);
                return ScriptValue.From(0L);
            default:
                throw new ScriptRuntimeException($"関数 '{name}' は存在しません");
        }
    }
}
