/*
 * Immutable syntax-tree records for parsed script statements, each deriving from Statement and
 * passing its SourcePosition to the base record, with nested blocks held as lists of Statement.
 */
using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>
/// Keeps its arguments as raw lexer tokens, whereas the declaration records below hold parsed
/// expressions.
/// </summary>
public sealed record CommandStatement(
    string Name,
    IReadOnlyList<Token> Arguments,
    SourcePosition Position) : Statement(Position);

public sealed record MascotDeclaration(
    IReadOnlyList<Expression> Arguments,
    SourcePosition Position) : Statement(Position);

public sealed record BalloonDeclaration(
    IReadOnlyList<Expression> Arguments,
    SourcePosition Position) : Statement(Position);

public sealed record ButtonDeclaration(
    IReadOnlyList<Expression> Arguments,
    Expression Action,
    SourcePosition Position) : Statement(Position);

public sealed record LinkDeclaration(
    Expression Text,
    Expression Action,
    SourcePosition Position) : Statement(Position);

/// <summary>
/// Condition may be null, and the branch has no position of its own because it is not a Statement.
/// </summary>
public sealed record IfBranch(
    Expression? Condition,
    IReadOnlyList<Statement> Statements);

public sealed record IfStatement(
    IReadOnlyList<IfBranch> Branches,
    SourcePosition Position) : Statement(Position);

public sealed record WhileStatement(
    Expression Condition,
    IReadOnlyList<Statement> Statements,
    SourcePosition Position) : Statement(Position);
