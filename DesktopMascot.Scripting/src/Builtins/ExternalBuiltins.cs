/*
 * Runs the two script functions that reach outside the mascot, shell and plugin: each checks its
 * argument count, passes its arguments as strings to IScriptExternalHost, and returns the host's
 * answer to the script. Any other name fails as an unknown function.
 */
using DesktopMascot.Scripting.Runtime;
using static DesktopMascot.Scripting.Builtins.ArgumentCount;

namespace DesktopMascot.Scripting.Builtins;

/// <summary>What lies outside the mascot: files, URLs and plugins.</summary>
public interface IScriptExternalHost
{
    /// <returns>true when the user agreed and the target was opened.</returns>
    Task<bool> ConfirmAndOpenAsync(string target, CancellationToken cancellationToken);
    Task<string> InvokePluginAsync(string plugin, string function, string parameter, CancellationToken cancellationToken);
}

public sealed class ExternalBuiltins
{
    private readonly IScriptExternalHost host;

    public ExternalBuiltins(IScriptExternalHost host) => this.host = host;

    public bool Contains(string name) => name is "shell" or "plugin";

    public async Task<ScriptValue> InvokeAsync(
        string name,
        IReadOnlyList<ScriptValue> args,
        CancellationToken cancellationToken = default)
    {
        switch (name)
        {
            case "shell":
                Require(name, args, 1);
                // The script gets the host's bool, false when the user declined or the target did
                // not open.
                return ScriptValue.From(await host.ConfirmAndOpenAsync(args[0].AsString(), cancellationToken));
            case "plugin":
                Require(name, args, 3);
                // Arguments go in order as plugin, function and parameter, and the plugin's string
                // reply is returned to the script.
                return ScriptValue.From(await host.InvokePluginAsync(args[0].AsString(), args[1].AsString(), args[2].AsString(), cancellationToken));
            default:
                throw new ScriptRuntimeException($"関数 '{name}' は存在しません");
        }
    }
}
