using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>ループ中断文。</summary>
public sealed record BreakStatement(SourcePosition Position) : Statement(Position);
