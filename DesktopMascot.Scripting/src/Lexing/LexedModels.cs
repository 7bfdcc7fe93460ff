/*
 * Data produced by the lexer: each source line gets a kind and its own tokens, and the whole
 * script also gets one flat token stream. Positions are 1-based line and column, and lexing errors
 * carry the position where they were found.
 */
namespace DesktopMascot.Scripting.Lexing;

public readonly record struct SourcePosition(int Line, int Column);

/// <summary>
/// Value holds the parsed payload: a long for integers, a bool for booleans, the name for
/// identifiers and the unescaped content for strings. It is null for punctuation, operators,
/// NewLine and EndOfFile.
/// </summary>
public sealed record Token(TokenKind Kind, string Text, SourcePosition Position, object? Value = null);

/// <summary>
/// AppendNewLine is false only for message lines ending in an unescaped backslash, so that the next
/// message line continues without a break.
/// </summary>
public sealed record LexedLine(
    ScriptLineKind Kind,
    int LineNumber,
    string Text,
    bool AppendNewLine,
    IReadOnlyList<Token> Tokens);

public sealed record LexedScript(IReadOnlyList<LexedLine> Lines, IReadOnlyList<Token> Tokens);

public sealed class ScriptLexException(string message, SourcePosition position) : Exception(message)
{
    public SourcePosition Position { get; } = position;
}

public enum TokenKind
{
    Identifier,
    Integer,
    String,
    Boolean,
    Operator,
    LeftParen,
    RightParen,
    Comma,
    Semicolon,
    Colon,
    Question,
    NewLine,
    EndOfLine,
    EndOfFile,
}

public enum ScriptLineKind { Empty, Comment, Message, Command, Expression }
