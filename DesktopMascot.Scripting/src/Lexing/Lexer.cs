/*
 * Turns script source into lines and tokens. Each line is classified by its first non-blank
 * characters: blank, "##" comment, "#=" expression, "#" command, or otherwise a message. Command
 * and expression bodies are split into tokens. Message text has its backslash escapes decoded, and
 * no tokens are produced for messages. Lex joins every line's tokens into one stream, adding a
 * NewLine after each command or expression line and ending with a single EndOfFile.
 */
using System.Text;

namespace DesktopMascot.Scripting.Lexing;

public sealed class Lexer
{
    /// <summary>
    /// Longer operators are listed before their prefixes because matching takes the first entry
    /// that fits, so "&lt;&lt;=" becomes one token instead of "&lt;&lt;" followed by "=".
    /// </summary>
    private static readonly string[] Operators =
    [
        "<<=", ">>=", "==", "!=", "<=", ">=", "&&", "||", "+=", "-=", "*=", "/=", "%=", "&=", "^=", "|=",
        "<<", ">>", "+", "-", "*", "/", "%", "~", "!", "&", "^", "|", "=", "<", ">"
    ];

    public LexedScript Lex(string source)
    {
        // CRLF is replaced before lone CR so that "a\r\nb\rc" yields three lines, not four.
        var normalized = source.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var rawLines = normalized.Split('\n');
        var lines = new List<LexedLine>(rawLines.Length);
        var allTokens = new List<Token>();
        for (var index = 0; index < rawLines.Length; index++)
        {
            var line = LexLine(rawLines[index], index + 1);
            lines.Add(line);
            allTokens.AddRange(line.Tokens);
            // Only command and expression lines end a statement in the token stream. Message,
            // comment and empty lines add nothing to it.
            if (line.Kind is ScriptLineKind.Command or ScriptLineKind.Expression)
            {
                allTokens.Add(new Token(
                    TokenKind.NewLine,
                    "\n",
                    new SourcePosition(index + 1, rawLines[index].Length + 1)));
            }
        }

        // Split always returns at least one element, so rawLines[^1] exists. Empty source gives a
        // single Empty line and EndOfFile at (1,1).
        allTokens.Add(new Token(
            TokenKind.EndOfFile,
            "",
            new SourcePosition(rawLines.Length, rawLines[^1].Length + 1)));
        return new LexedScript(lines, allTokens);
    }

    public LexedLine LexLine(string rawLine, int lineNumber)
    {
        // Leading whitespace is skipped for classification. A whitespace-only line becomes Empty
        // with empty text.
        var first = 0;
        while (first < rawLine.Length && char.IsWhiteSpace(rawLine[first])) first++;
        if (first == rawLine.Length)
            return new LexedLine(ScriptLineKind.Empty, lineNumber, "", true, []);

        var rest = rawLine[first..];
        // "##" and "#=" must be tested before the plain "#" check, or they would be lexed as
        // commands. Comment text is everything after "##", not trimmed.
        if (rest.StartsWith("##", StringComparison.Ordinal))
            return new LexedLine(ScriptLineKind.Comment, lineNumber, rest[2..], true, []);

        if (rest.StartsWith("#=", StringComparison.Ordinal))
        {
            var expression = rest[2..];
            // The offset first + 3 converts a 0-based index in the expression into a 1-based
            // column in the raw line, because the expression starts after two prefix characters.
            return new LexedLine(ScriptLineKind.Expression, lineNumber, expression, true,
                Tokenize(expression, lineNumber, first + 3));
        }

        if (rest.StartsWith('#'))
        {
            var body = rest[1..];
            return new LexedLine(ScriptLineKind.Command, lineNumber, body, true,
                Tokenize(body, lineNumber, first + 2));
        }

        return LexMessage(rawLine, lineNumber, first);
    }

    private static LexedLine LexMessage(string rawLine, int lineNumber, int first)
    {
        var body = rawLine[first..];
        // A leading "\#" lets a message start with a literal '#'. Only the backslash is removed
        // here.
        if (body.StartsWith(@"\#", StringComparison.Ordinal)) body = body[1..];
        // An odd run of trailing backslashes means the last one is unescaped. That backslash is
        // dropped and the line joins the next one. For example, "abc\" becomes "abc" with no
        // newline.
        var appendNewLine = !EndsWithUnescapedBackslash(body);
        if (!appendNewLine) body = body[..^1];

        var builder = new StringBuilder(body.Length);
        for (var index = 0; index < body.Length; index++)
        {
            if (body[index] != '\\' || index + 1 >= body.Length)
            {
                builder.Append(body[index]);
                continue;
            }
            var next = body[++index];
            // Only \n, \\ and \# are accepted in messages. Any other escape throws.
            builder.Append(next switch
            {
                'n' => '\n',
                '\\' => '\\',
                '#' => '#',
                _ => throw new ScriptLexException($"不明なエスケープ \\{next}", new SourcePosition(lineNumber, first + index + 1))
            });
        }
        return new LexedLine(ScriptLineKind.Message, lineNumber, builder.ToString(), appendNewLine, []);
    }

    /// <summary>
    /// Counts consecutive backslashes from the end. For example, three backslashes give true and
    /// two give false.
    /// </summary>
    private static bool EndsWithUnescapedBackslash(string text)
    {
        var count = 0;
        for (var index = text.Length - 1; index >= 0 && text[index] == '\\'; index--) count++;
        return count % 2 == 1;
    }

    /// <summary>
    /// columnOffset is added to each 0-based index so that token positions are 1-based columns in
    /// the original line.
    /// </summary>
    private static IReadOnlyList<Token> Tokenize(string text, int line, int columnOffset)
    {
        var tokens = new List<Token>();
        var column = 0;
        while (column < text.Length)
        {
            if (char.IsWhiteSpace(text[column]))
            {
                column++;
                continue;
            }

            var position = new SourcePosition(line, columnOffset + column);
            if (char.IsLetter(text[column]) || text[column] == '_')
            {
                var start = column;
                column++;
                while (column < text.Length && (char.IsLetterOrDigit(text[column]) || text[column] == '_')) column++;
                var word = text[start..column];
                tokens.Add(word is "true" or "false"
                    ? new Token(TokenKind.Boolean, word, position, word == "true")
                    : new Token(TokenKind.Identifier, word, position, word));
                continue;
            }
            if (char.IsDigit(text[column]))
            {
                var start = column;
                column++;
                while (column < text.Length && char.IsDigit(text[column])) column++;
                var raw = text[start..column];
                // NumberStyles.None rejects signs, so "-5" lexes as the "-" operator followed by
                // 5. "9223372036854775808" does not fit a long and throws.
                if (!long.TryParse(raw, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                    throw new ScriptLexException("整数が 64bit の範囲を超えています", position);
                tokens.Add(new Token(TokenKind.Integer, raw, position, value));
                continue;
            }
            if (text[column] == '"')
            {
                var start = column++;
                var builder = new StringBuilder();
                var closed = false;
                while (column < text.Length)
                {
                    // Text keeps the raw literal including its quotes, while Value gets the
                    // decoded content. Unknown escapes keep the character, so "\q" yields "q".
                    if (text[column] == '"') { column++; closed = true; break; }
                    if (text[column] == '\\' && column + 1 < text.Length)
                    {
                        var escaped = text[++column]; column++;
                        builder.Append(escaped switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '"' => '"', '\\' => '\\', _ => escaped });
                        continue;
                    }
                    builder.Append(text[column++]);
                }
                // Reaching the end of the line without a closing quote throws at the literal's
                // opening position.
                if (!closed) throw new ScriptLexException("文字列リテラルが閉じられていません", position);
                tokens.Add(new Token(TokenKind.String, text[start..column], position, builder.ToString()));
                continue;
            }

            var single = text[column] switch
            {
                '(' => TokenKind.LeftParen, ')' => TokenKind.RightParen, ',' => TokenKind.Comma,
                ';' => TokenKind.Semicolon, ':' => TokenKind.Colon, '?' => TokenKind.Question,
                _ => (TokenKind?)null
            };
            if (single is { } kind) { tokens.Add(new Token(kind, text[column].ToString(), position)); column++; continue; }

            // Any character that matches no token rule and no operator throws at its position.
            var op = Operators.FirstOrDefault(candidate => text.AsSpan(column).StartsWith(candidate, StringComparison.Ordinal));
            if (op is null) throw new ScriptLexException($"認識できない文字 '{text[column]}'", position);
            tokens.Add(new Token(TokenKind.Operator, op, position));
            column += op.Length;
        }
        return tokens;
    }
}
