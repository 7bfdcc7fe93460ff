/*
 * Syntax-tree node that picks one of two expressions based on a condition.
 */
namespace DesktopMascot.Scripting.Parsing;

public sealed record ConditionalExpression(Expression Condition, Expression WhenTrue, Expression WhenFalse, DesktopMascot.Scripting.Lexing.SourcePosition Position) : Expression(Position);
