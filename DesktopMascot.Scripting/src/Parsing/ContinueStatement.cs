using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>ループ次反復文。</summary>
public sealed record ContinueStatement(SourcePosition Position) : Statement(Position);
