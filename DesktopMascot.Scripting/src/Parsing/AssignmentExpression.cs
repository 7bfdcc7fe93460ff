/*
 * Syntax-tree node that assigns a value to a name using a given operator string.
 */
namespace DesktopMascot.Scripting.Parsing;

public sealed record AssignmentExpression(NameExpression Target, string Operator, Expression Value, DesktopMascot.Scripting.Lexing.SourcePosition Position) : Expression(Position);
