/*
 * Declares the calls a running script makes to its host: writing text or values, invoking any
 * named function, and declaring the mascot, balloon, buttons and links. Buttons and links hand
 * over a callback that the host can run later with its own cancellation token.
 */
namespace DesktopMascot.Scripting.Runtime;

/// <summary>
/// The host side of a running script: balloon output, declarations and every function call.
/// </summary>
public interface IScriptRuntime
{
    Task WriteMessageAsync(string text, bool appendNewLine, CancellationToken cancellationToken);
    Task WriteValueAsync(ScriptValue value, CancellationToken cancellationToken);
    Task<ScriptValue> InvokeAsync(string name, IReadOnlyList<ScriptValue> arguments, CancellationToken cancellationToken);
    Task DeclareMascotAsync(IReadOnlyList<ScriptValue> arguments, CancellationToken cancellationToken);
    Task DeclareBalloonAsync(IReadOnlyList<ScriptValue> arguments, CancellationToken cancellationToken);
    Task DeclareButtonAsync(IReadOnlyList<ScriptValue> arguments, Func<CancellationToken, Task<ScriptValue>> action, CancellationToken cancellationToken);
    Task DeclareLinkAsync(ScriptValue text, Func<CancellationToken, Task<ScriptValue>> action, CancellationToken cancellationToken);
}
