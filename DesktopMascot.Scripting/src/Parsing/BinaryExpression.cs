using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>二項演算式。</summary>
public sealed record BinaryExpression(
	Expression Left,
	string Operator,
	Expression Right,
	SourcePosition Position) : Expression(Position);
