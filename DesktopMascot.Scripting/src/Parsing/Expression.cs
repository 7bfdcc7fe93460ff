using DesktopMascot.Scripting.Lexing;

namespace DesktopMascot.Scripting.Parsing;

/// <summary>式ノードの基底型。</summary>
public abstract record Expression(SourcePosition Position) : AstNode(Position);
