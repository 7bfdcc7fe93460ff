/*
 * Compiles script source in two passes. Each line is lexed and parsed on its own, and errors are
 * gathered per line as MCT0101 (lex) or MCT0201 (parse), so one bad line does not hide the others.
 * Only when every line succeeds are the statements handed to Structure, whose failure becomes
 * MCT0202. Success needs a program and no error-severity diagnostic.
 */
using DesktopMascot.Scripting.Builtins;
using DesktopMascot.Scripting.Lexing;
using DesktopMascot.Scripting.Parsing;
namespace DesktopMascot.Scripting.Diagnostics;

public enum DiagnosticSeverity { Warning, Error }

public sealed record ScriptDiagnostic(DiagnosticSeverity Severity, string Code, string Message, string FilePath, int Line, int Column);
public sealed record ScriptCompilation(ScriptProgram? Program, IReadOnlyList<ScriptDiagnostic> Diagnostics)
{ public bool Success => Program is not null && Diagnostics.All(x => x.Severity != DiagnosticSeverity.Error); }

public sealed class ScriptCompiler
{
    public ScriptCompilation Compile(string source, string filePath = "")
    {
        var lexer = new Lexer(); var parser = new Parser();
        var diagnostics = new List<ScriptDiagnostic>(); var statements = new List<Statement>();
        // CRLF is replaced before lone CR, so "a\r\nb" yields two lines, not three; line numbers
        // passed to the lexer are 1-based.
        var lines = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            try { var statement = parser.ParseLine(lexer.LexLine(lines[i], i + 1)); if (statement is not null) statements.Add(statement); }
            catch (ScriptLexException ex) { diagnostics.Add(new(DiagnosticSeverity.Error, "MCT0101", ex.Message, filePath, ex.Position.Line, ex.Position.Column)); }
            catch (ScriptParseException ex) { diagnostics.Add(new(DiagnosticSeverity.Error, "MCT0201", ex.Message, filePath, ex.Position.Line, ex.Position.Column)); }
        }
        // Structuring is skipped after any line error, so Program is null whenever a per-line
        // diagnostic exists.
        if (diagnostics.Count > 0) return new(null, diagnostics);
        try { return new(parser.Structure(statements), diagnostics); }
        catch (ScriptParseException ex) { diagnostics.Add(new(DiagnosticSeverity.Error, "MCT0202", ex.Message, filePath, ex.Position.Line, ex.Position.Column)); return new(null, diagnostics); }
    }
}
