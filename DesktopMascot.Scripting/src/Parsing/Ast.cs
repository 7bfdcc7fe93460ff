/*
 * Defines the immutable syntax tree for a script: a program is an ordered list of statements, and
 * every node records its source position. Statements are literal messages with an optional
 * trailing newline, expressions whose result may be displayed, and typed variable declarations
 * listing declarators, each with an optional initializer.
 */
using DesktopMascot.Scripting.Lexing;
using DesktopMascot.Scripting.Runtime;

namespace DesktopMascot.Scripting.Parsing;

public sealed record ScriptProgram(IReadOnlyList<Statement> Statements);

public abstract record AstNode(SourcePosition Position);

public abstract record Statement(SourcePosition Position) : AstNode(Position);

public sealed record MessageStatement(string Text, bool AppendNewLine, SourcePosition Position)
    : Statement(Position);

public sealed record ExpressionStatement(Expression Expression, bool DisplayResult, SourcePosition Position)
    : Statement(Position);

public sealed record VariableDeclaration(
    ScriptValueKind ValueKind,
    IReadOnlyList<VariableDeclarator> Variables,
    bool IsTemporary,
    SourcePosition Position)
    : Statement(Position);

public sealed record VariableDeclarator(string Name, Expression? Initializer, SourcePosition Position)
    : AstNode(Position);
