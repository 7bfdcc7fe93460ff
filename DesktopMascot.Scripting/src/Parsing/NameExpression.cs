using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>名前参照式。</summary>
public sealed record NameExpression(string Name, SourcePosition Position) : Expression(Position);
