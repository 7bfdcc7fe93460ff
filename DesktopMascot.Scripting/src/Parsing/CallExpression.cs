/*
 * Syntax-tree node that calls a function by name with an ordered, read-only argument list.
 */
namespace DesktopMascot.Scripting.Parsing;

public sealed record CallExpression(string Name, System.Collections.Generic.IReadOnlyList<Expression> Arguments, DesktopMascot.Scripting.Lexing.SourcePosition Position) : Expression(Position);
