/*
 * Maps script function names for the mascot and balloon windows onto awaited calls to an
 * IScriptObjectHost and wraps the results as script values. Callers test a name with Contains
 * before routing it to InvokeAsync. InvokeAsync checks the argument count, converts arguments with
 * the ScriptValue As* methods and awaits the host. Commands with no result return the integer 0,
 * and each bounds query returns one field from a single GetBoundsAsync call.
 */
using DesktopMascot.Scripting.Runtime;
using static DesktopMascot.Scripting.Builtins.ArgumentCount;

namespace DesktopMascot.Scripting.Builtins;

/// <summary>
/// Position and size of one object; the left, top, width and height builtins each read one field of
/// it.
/// </summary>
public sealed record ScriptObjectBounds(long X, long Y, long Width, long Height);

/// <summary>The mascot and balloon windows; a null name means every object.</summary>
public interface IScriptObjectHost
{
    Task ClearAsync(string? name, CancellationToken cancellationToken);
    Task ShowAsync(string? name, CancellationToken cancellationToken);
    Task HideAsync(string? name, CancellationToken cancellationToken);
    Task SetShowAutoAsync(bool enabled, CancellationToken cancellationToken);
    Task<ScriptObjectBounds> GetBoundsAsync(string? name, CancellationToken cancellationToken);
    Task MoveAsync(string? name, long x, long y, int? durationMs, CancellationToken cancellationToken);
    Task SetExpressionAsync(string expression, CancellationToken cancellationToken);
}

public sealed class ObjectBuiltins
{
    private readonly IScriptObjectHost host;

    public ObjectBuiltins(IScriptObjectHost host) => this.host = host;

    /// <summary>
    /// Keep this list in step with the cases in InvokeAsync: a name listed here but not handled
    /// there falls to the default branch and throws.
    /// </summary>
    public bool Contains(string name)
        => name is "clear" or "show" or "hide" or "showAuto" or "left" or "top" or "width" or "height"
            or "move" or "expression";

    public async Task<ScriptValue> InvokeAsync(
        string name,
        IReadOnlyList<ScriptValue> args,
        CancellationToken cancellationToken = default)
    {
        switch (name)
        {
            case "clear":
                // Zero or one argument; with none, Name gives null, which the host interface reads
                // as every object.
                Require(name, args, 0, 1);
                await host.ClearAsync(Name(args), cancellationToken);
                return ScriptValue.From(0L);
            case "show":
                Require(name, args, 0, 1);
                await host.ShowAsync(Name(args), cancellationToken);
                return ScriptValue.From(0L);
            case "hide":
                Require(name, args, 0, 1);
                await host.HideAsync(Name(args), cancellationToken);
                return ScriptValue.From(0L);
            case "showAuto":
                Require(name, args, 1);
                await host.SetShowAutoAsync(args[0].AsBoolean(), cancellationToken);
                return ScriptValue.From(0L);
            // The four queries share one host call and pick a field, so bounds (10, 20, 300, 400)
            // give 10 for left and 400 for height; unlike show and hide, the object name is
            // required here.
            case "left" or "top" or "width" or "height":
                Require(name, args, 1);
                var bounds = await host.GetBoundsAsync(args[0].AsString(), cancellationToken);
                return ScriptValue.From(name switch
                {
                    "left" => bounds.X,
                    "top" => bounds.Y,
                    "width" => bounds.Width,
                    _ => bounds.Height,
                });
            case "move":
                // Name, x, y and an optional duration in milliseconds; without the fourth argument
                // the host receives a null duration.
                Require(name, args, 3, 4);
                await host.MoveAsync(args[0].AsString(), args[1].AsInteger(), args[2].AsInteger(),
                    args.Count == 4 ? (int)args[3].AsInteger() : null, cancellationToken);
                return ScriptValue.From(0L);
            case "expression":
                Require(name, args, 1);
                await host.SetExpressionAsync(args[0].AsString(), cancellationToken);
                return ScriptValue.From(0L);
            default:
                // Reached only for names that Contains does not list; the message says the
                // function does not exist.
                throw new ScriptRuntimeException($"関数 '{name}' は存在しません");
        }
    }

    /// <summary>
    /// The optional first argument read as an object name, or null when the call had no arguments.
    /// </summary>
    private static string? Name(IReadOnlyList<ScriptValue> args) => args.Count == 0 ? null : args[0].AsString();
}
