/*
 * Exception that carries a message and the script source position where parsing failed.
 */
namespace DesktopMascot.Scripting.Parsing;

public sealed class ScriptParseException : System.Exception
{
    public ScriptParseException(string message, Lexing.SourcePosition position) : base(message)
    {
        Position = position;
    }

    /// <summary>
    /// Set only in the constructor, so callers can report where the error occurred.
    /// </summary>
    public Lexing.SourcePosition Position { get; }
}
