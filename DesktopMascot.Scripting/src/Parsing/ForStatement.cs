using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>初期化・条件・更新と本体を持つfor文。</summary>
public sealed record ForStatement(
	Statement Initializer,
	Expression Condition,
	Expression Step,
	IReadOnlyList<Statement> Statements,
	SourcePosition Position) : Statement(Position);
