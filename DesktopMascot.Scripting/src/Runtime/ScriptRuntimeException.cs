/*
 * Signals an error raised while running a script, carrying only a message.
 */
namespace DesktopMascot.Scripting.Runtime;

public sealed class ScriptRuntimeException : Exception
{
    public ScriptRuntimeException(string message) : base(message)
    {
    }
}
