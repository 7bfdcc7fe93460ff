using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>単項演算式。</summary>
public sealed record UnaryExpression(string Operator, Expression Operand, SourcePosition Position) : Expression(Position);
