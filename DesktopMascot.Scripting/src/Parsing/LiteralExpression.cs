using DesktopMascot.Scripting.Lexing;
using DesktopMascot.Scripting.Runtime;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>リテラル式。</summary>
public sealed record LiteralExpression(ScriptValue Value, SourcePosition Position) : Expression(Position);
