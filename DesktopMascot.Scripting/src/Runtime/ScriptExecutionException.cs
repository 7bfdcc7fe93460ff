/*
 * Reports a failed script statement, carrying its source position and the original exception as
 * the inner exception.
 */
using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Runtime;

public sealed class ScriptExecutionException : Exception
{
    public ScriptExecutionException(string message, SourcePosition position, Exception? innerException = null)
        : base(message, innerException)
    {
        Position = position;
    }

    public SourcePosition Position { get; }
}
