/*
 * Turns lexed script lines into a syntax tree in two passes. Parse first runs ParseLine on each
 * line, which turns messages, expressions and declarations into finished statements and turns
 * control keywords into CommandStatement objects that still hold their raw tokens. BuildBlock then
 * walks that flat list recursively, pairing openers with their closers and nesting the bodies
 * between them. Expressions are parsed by recursive descent over one token list at a time: Reset
 * loads the list, and Current, Advance, Match and Require move a shared cursor, so every new token
 * list must start with Reset. Control headers are parsed later by fresh Parser instances, which
 * leaves the static block builder free of any cursor state.
 */
using DesktopMascot.Scripting.Lexing;
using DesktopMascot.Scripting.Runtime;

namespace DesktopMascot.Scripting.Parsing;

public sealed class Parser
{
    /// <summary>
    /// Operator texts that ParseAssignment treats as assignment. Any other operator left after a
    /// conditional expression is not consumed there, so on a full line it ends up in RequireEnd's
    /// error.
    /// </summary>
    private static readonly HashSet<string> AssignmentOperators = new()
    {
        "=", "+=", "-=", "*=", "/=", "%=", "&=", "^=", "|=", "<<=", ">>="
    };

    /// <summary>
    /// The token list being parsed and the cursor into it. Every parse method shares them and Reset
    /// replaces them, so one instance parses one token list at a time.
    /// </summary>
    private IReadOnlyList<Token> _tokens = Array.Empty<Token>();
    private int _index;

    /// <summary>
    /// lexerが行から取り出した文字列や数値を使い、構文木を作る。
    /// </summary>
    public ScriptProgram Parse(LexedScript script)
    {
        // ParseLine returns null for empty and comment lines and those are dropped here, so flat
        // holds at most one statement per source line.
        var flat = new List<Statement>();
        foreach (var line in script.Lines)
        {
            var statement = ParseLine(line);
            if (statement is not null)
            {
                flat.Add(statement);
            }
        }

        var index = 0;
        // With an empty stop set no command can end the top level, so stray closers such as endif
        // are reported inside BuildBlock itself.
        var statements = BuildBlock(flat, ref index, new HashSet<string>());
        if (index != flat.Count && flat[index] is CommandStatement leftover)
        {
            throw Error("対応する開始文がない " + leftover.Name, leftover.Position);
        }
        return new ScriptProgram(statements);
    }

    public Statement? ParseLine(LexedLine line)
    {
        if (line.Kind is ScriptLineKind.Empty or ScriptLineKind.Comment)
        {
            return null;
        }
        // Only the line number is known at this point, so the column is fixed at 1. Expressions
        // carry their own token positions.
        var position = new SourcePosition(line.LineNumber, 1);
        if (line.Kind == ScriptLineKind.Message)
        {
            return new MessageStatement(line.Text, line.AppendNewLine, position);
        }
        // Reset has to come before any cursor use, because the instance may still hold the
        // previous line's tokens and index.
        Reset(line.Tokens);
        // The flag passed to ExpressionStatement is true only for lines lexed as Expression. It is
        // false for expressions reached through ParseCommandLine or a for initializer.
        return line.Kind == ScriptLineKind.Expression
            ? new ExpressionStatement(ParseCompleteExpression(), true, position)
            : ParseCommandLine(position);
    }

    /// <summary>
    /// Nests an already flat list, such as collected ParseLine results, by the same rules Parse
    /// uses.
    /// </summary>
    public ScriptProgram Structure(IReadOnlyList<Statement> statements)
    {
        var index = 0;
        return new ScriptProgram(BuildBlock(statements, ref index, new HashSet<string>()));
    }

    /// <summary>
    /// Parses an entire token list as one expression and rejects any tokens left over.
    /// </summary>
    public Expression ParseExpression(IReadOnlyList<Token> tokens)
    {
        Reset(tokens);
        return ParseCompleteExpression();
    }

    /// <summary>
    /// Past the end this yields a synthetic EndOfLine token placed at the last token, or at 1:1 for
    /// an empty list. End-of-line errors therefore still carry a position, and lookahead never
    /// indexes out of range.
    /// </summary>
    private Token Current => _index < _tokens.Count
        ? _tokens[_index]
        : new Token(TokenKind.EndOfLine, "", _tokens.Count == 0 ? new SourcePosition(1, 1) : _tokens[^1].Position);

    private void Reset(IReadOnlyList<Token> tokens)
    {
        _tokens = tokens;
        _index = 0;
    }

    /// <summary>
    /// The cursor never moves past the end, so repeated calls at the end keep returning the
    /// synthetic EndOfLine token.
    /// </summary>
    private Token Advance()
    {
        var token = Current;
        if (_index < _tokens.Count)
        {
            _index++;
        }
        return token;
    }

    /// <summary>
    /// Consumes a token only when its kind matches and, if text is given, the text matches exactly.
    /// On a mismatch the cursor stays where it was.
    /// </summary>
    private bool Match(TokenKind kind, string? text = null)
    {
        if (Current.Kind != kind || text is not null && Current.Text != text)
        {
            return false;
        }
        Advance();
        return true;
    }

    /// <summary>
    /// Captures the token before it is consumed, so callers keep the operator token for its text
    /// and position.
    /// </summary>
    private bool Match(TokenKind kind, out Token token)
    {
        token = Current;
        return Match(kind);
    }

    private Token Require(TokenKind kind, string message)
    {
        if (Current.Kind != kind)
        {
            throw Error(message, Current.Position);
        }
        return Advance();
    }

    /// <summary>
    /// Succeeds only when the cursor sits exactly at the end. Otherwise the first leftover token's
    /// text is reported.
    /// </summary>
    private void RequireEnd()
    {
        if (_index != _tokens.Count)
        {
            throw Error("予期しないトークン '" + Current.Text + "'", Current.Position);
        }
    }

    private static ScriptParseException Error(string message, SourcePosition position) => new(message, position);

    /// <summary>
    /// The first identifier decides the route: a type name or temp starts a variable declaration,
    /// and mascot, balloon, button or link starts a declaration. A control keyword becomes a raw
    /// CommandStatement, and anything else is parsed as an expression statement.
    /// </summary>
    private Statement ParseCommandLine(SourcePosition position)
    {
        if (Current.Kind == TokenKind.Identifier && Current.Text is "int" or "string" or "bool" or "temp")
        {
            return ParseVariableDeclaration();
        }
        if (Current.Kind == TokenKind.Identifier && Current.Text is "mascot" or "balloon" or "button" or "link")
        {
            return ParseDeclaration();
        }
        if (Current.Kind == TokenKind.Identifier && Current.Text is "if" or "elseif" or "else" or "endif"
                or "while" or "endwhile" or "for" or "endfor" or "break" or "continue"
                or "func" or "endfunc" or "return")
        {
            var keyword = Advance();
            // Everything after the keyword, parentheses included, is kept unparsed and the cursor
            // jumps to the end. The header is parsed later in BuildBlock, which knows which
            // keyword it belongs to.
            var arguments = _tokens.Skip(_index).ToArray();
            _index = _tokens.Count;
            return new CommandStatement(keyword.Text, arguments, keyword.Position);
        }
        return new ExpressionStatement(ParseCompleteExpression(), false, position);
    }

    /// <summary>
    /// 行ごとに解析した文のリストで、if、while、forの開始文と終了文の対応を作る。
    /// </summary>
    private static IReadOnlyList<Statement> BuildBlock(
        IReadOnlyList<Statement> flat, ref int index, IReadOnlySet<string> stops)
    {
        // Collects statements until the list ends or a command named in stops appears, and leaves
        // that command at index for the caller. Because index is passed by ref, nested calls
        // advance the same position. For the lines if(a), x=1, else, y=2, endif, the first inner
        // call returns [x=1] and stops at else, the second returns [y=2] and stops at endif, and
        // RequireClosing then consumes endif.
        var items = new List<Statement>();
        while (index < flat.Count)
        {
            // The stop check runs before the stray-closer check, so a closer the caller is waiting
            // for ends the inner block instead of raising an error.
            if (flat[index] is CommandStatement stop && stops.Contains(stop.Name))
            {
                break;
            }
            if (flat[index] is not CommandStatement command)
            {
                items.Add(flat[index++]);
                continue;
            }
            // A closer that is not in this level's stop set has no opener. For example, endwhile
            // inside an if body is not among the if's stops and fails here.
            if (command.Name is "elseif" or "else" or "endif" or "endwhile" or "endfor")
            {
                throw Error("対応する開始文がない " + command.Name, command.Position);
            }
            if (command.Name == "if")
            {
                var branches = new List<IfBranch>();
                var startPosition = command.Position;
                // The condition is parsed before index moves, so a malformed header is reported at
                // the if line.
                var condition = ParseControlCondition(command);
                index++;
                branches.Add(new IfBranch(condition, BuildBlock(flat, ref index, new HashSet<string> { "elseif", "else", "endif" })));
                // Branches are added in source order. An else, if present, is added last with a
                // null condition.
                while (index < flat.Count && flat[index] is CommandStatement elseIf && elseIf.Name == "elseif")
                {
                    condition = ParseControlCondition(elseIf);
                    index++;
                    branches.Add(new IfBranch(condition, BuildBlock(flat, ref index, new HashSet<string> { "elseif", "else", "endif" })));
                }
                if (index < flat.Count && flat[index] is CommandStatement elseCommand && elseCommand.Name == "else")
                {
                    if (elseCommand.Arguments.Count != 0)
                    {
                        throw Error("else に引数は指定できません", elseCommand.Position);
                    }
                    index++;
                    // After else only endif stops the body, so an elseif placed after else is
                    // reported as a closer without an opener.
                    branches.Add(new IfBranch(null, BuildBlock(flat, ref index, new HashSet<string> { "endif" })));
                }
                // If the list runs out before endif, the error points at the opening line rather
                // than at the end of the file.
                RequireClosing(flat, ref index, "endif", startPosition);
                items.Add(new IfStatement(branches, startPosition));
                continue;
            }
            if (command.Name == "while")
            {
                var condition = ParseControlCondition(command);
                var startPosition = command.Position;
                index++;
                var body = BuildBlock(flat, ref index, new HashSet<string> { "endwhile" });
                RequireClosing(flat, ref index, "endwhile", startPosition);
                items.Add(new WhileStatement(condition, body, startPosition));
                continue;
            }
            if (command.Name == "for")
            {
                var (initializer, condition, step) = ParseForHeader(command);
                var startPosition = command.Position;
                index++;
                var body = BuildBlock(flat, ref index, new HashSet<string> { "endfor" });
                RequireClosing(flat, ref index, "endfor", startPosition);
                items.Add(new ForStatement(initializer, condition, step, body, startPosition));
                continue;
            }
            if (command.Name == "break")
            {
                RequireNoArguments(command);
                items.Add(new BreakStatement(command.Position));
                index++;
                continue;
            }
            if (command.Name == "continue")
            {
                RequireNoArguments(command);
                items.Add(new ContinueStatement(command.Position));
                index++;
                continue;
            }
            // Any other command, such as func, endfunc or return, passes through unchanged with
            // its raw argument tokens.
            items.Add(command);
            index++;
        }
        return items;
    }

    /// <summary>
    /// Checks only that the first token is '(' and the last is ')', then parses the inner tokens
    /// with a new Parser. For (a) &amp;&amp; (b), the inner tokens a) &amp;&amp; (b fail with an
    /// unexpected ')', and () fails because no expression is found.
    /// </summary>
    private static Expression ParseControlCondition(CommandStatement command)
    {
        var arguments = command.Arguments;
        if (arguments.Count < 2 || arguments[0].Kind != TokenKind.LeftParen || arguments[^1].Kind != TokenKind.RightParen)
        {
            throw Error(command.Name + " の条件を括弧で囲んでください", command.Position);
        }
        return new Parser().ParseExpression(arguments.Skip(1).Take(arguments.Count - 2).ToArray());
    }

    private static (Statement? Initializer, Expression? Condition, Expression? Step) ParseForHeader(CommandStatement command)
    {
        var arguments = command.Arguments;
        if (arguments.Count < 2 || arguments[0].Kind != TokenKind.LeftParen || arguments[^1].Kind != TokenKind.RightParen)
        {
            throw Error("for のヘッダーを括弧で囲んでください", command.Position);
        }
        var tokens = arguments.Skip(1).Take(arguments.Count - 2).ToArray();
        // Tracks parenthesis depth so that semicolons inside nested parentheses do not split the
        // header. Only semicolons at depth 0 count.
        var separators = new List<int>();
        var depth = 0;
        for (var i = 0; i < tokens.Length; i++)
        {
            if (tokens[i].Kind == TokenKind.LeftParen)
            {
                depth++;
            }
            else if (tokens[i].Kind == TokenKind.RightParen)
            {
                depth--;
            }
            else if (tokens[i].Kind == TokenKind.Semicolon && depth == 0)
            {
                separators.Add(i);
            }
        }
        // Exactly two top-level semicolons are required, although any of the three parts may be
        // empty. For example, (;;) yields a null initializer, a null condition and a null step.
        if (separators.Count != 2)
        {
            throw Error("for のヘッダーは init; condition; step の形式で指定してください", command.Position);
        }
        var initTokens = tokens.Take(separators[0]).ToArray();
        // With separators at 4 and 8, the initializer is tokens 0–3, the condition is tokens 5–7,
        // and the step is tokens 9 onward.
        var conditionTokens = tokens.Skip(separators[0] + 1).Take(separators[1] - separators[0] - 1).ToArray();
        var stepTokens = tokens.Skip(separators[1] + 1).ToArray();
        Statement? initializer = null;
        if (initTokens.Length > 0)
        {
            var parser = new Parser();
            // A declaration is wrapped as a synthetic Command line carrying the for line's number,
            // so ParseLine routes it to ParseVariableDeclaration. A plain expression becomes an
            // ExpressionStatement positioned at its first token.
            if (initTokens[0].Kind == TokenKind.Identifier && initTokens[0].Text is "int" or "string" or "bool" or "temp")
            {
                initializer = parser.ParseLine(new LexedLine(
                    ScriptLineKind.Command, command.Position.Line, "", true, initTokens));
            }
            else
            {
                initializer = new ExpressionStatement(parser.ParseExpression(initTokens), false, initTokens[0].Position);
            }
        }
        return (
            initializer,
            conditionTokens.Length == 0 ? null : new Parser().ParseExpression(conditionTokens),
            stepTokens.Length == 0 ? null : new Parser().ParseExpression(stepTokens));
    }

    /// <summary>
    /// Consumes the expected closer, which must carry no arguments. When the closer is missing, the
    /// error is placed at the opener.
    /// </summary>
    private static void RequireClosing(IReadOnlyList<Statement> flat, ref int index, string name, SourcePosition opening)
    {
        if (index >= flat.Count || flat[index] is not CommandStatement closing || closing.Name != name)
        {
            throw Error($"{opening.Line} 行の制御文を閉じる {name} がありません", opening);
        }
        RequireNoArguments(closing);
        index++;
    }

    private static void RequireNoArguments(CommandStatement command)
    {
        if (command.Arguments.Count != 0)
        {
            throw Error(command.Name + " に引数は指定できません", command.Position);
        }
    }

    /// <summary>
    /// Parses name(args) for mascot and balloon, and name(args): target for link and button. The
    /// allowed argument counts are mascot 1, 2 or 4, balloon 1 or 6, link 1 and button 9. Arguments
    /// go through ParseAssignment, so commas separate arguments instead of forming sequence
    /// expressions.
    /// </summary>
    private Statement ParseDeclaration()
    {
        var declaration = Advance();
        Require(TokenKind.LeftParen, declaration.Text + " に '(' が必要です");
        var arguments = new List<Expression>();
        if (!Match(TokenKind.RightParen))
        {
            do
            {
                arguments.Add(ParseAssignment());
            } while (Match(TokenKind.Comma));
            Require(TokenKind.RightParen, declaration.Text + " を閉じる ')' が必要です");
        }
        if (declaration.Text == "mascot")
        {
            RequireEnd();
            if (arguments.Count is not (1 or 2 or 4))
            {
                throw Error("mascot() の引数は 1、2、4 個です", declaration.Position);
            }
            return new MascotDeclaration(arguments, declaration.Position);
        }
        if (declaration.Text == "balloon")
        {
            RequireEnd();
            if (arguments.Count is not (1 or 6))
            {
                throw Error("balloon() の引数は 1 または 6 個です", declaration.Position);
            }
            return new BalloonDeclaration(arguments, declaration.Position);
        }
        // For link and button the target is parsed with ParseCompleteExpression, which also checks
        // that nothing follows it on the line.
        Require(TokenKind.Colon, declaration.Text + " 宣言に ':' が必要です");
        var target = ParseCompleteExpression();
        if (declaration.Text == "link")
        {
            if (arguments.Count != 1)
            {
                throw Error("link() の引数は 1 個です", declaration.Position);
            }
            return new LinkDeclaration(arguments[0], target, declaration.Position);
        }
        // Only button reaches this point, because ParseCommandLine sends just the four declaration
        // names here.
        if (arguments.Count != 9)
        {
            throw Error("button() の引数は 9 個です", declaration.Position);
        }
        return new ButtonDeclaration(arguments, target, declaration.Position);
    }

    private VariableDeclaration ParseVariableDeclaration()
    {
        // Handles an optional temp prefix. For example, temp int a = 1, b yields two declarators,
        // only the first with an initializer, with temporary set to true.
        var temporary = Match(TokenKind.Identifier, "temp");
        var typeToken = Advance();
        // Without temp the type was already checked in ParseCommandLine, so this fails only after
        // temp, as in temp x.
        if (typeToken.Kind != TokenKind.Identifier || typeToken.Text is not ("int" or "string" or "bool"))
        {
            throw Error("temp の後に型が必要です", typeToken.Position);
        }
        var kind = typeToken.Text switch
        {
            "int" => ScriptValueKind.Integer,
            "string" => ScriptValueKind.String,
            "bool" => ScriptValueKind.Boolean,
            _ => throw new InvalidOperationException()
        };
        var declarators = new List<VariableDeclarator>();
        do
        {
            var name = Require(TokenKind.Identifier, "変数名が必要です");
            Expression? initializer = null;
            // Initializers use ParseAssignment, so a comma starts the next declarator. Because
            // assignment is right-recursive, int a = b = 2 is accepted.
            if (Match(TokenKind.Operator, "="))
            {
                initializer = ParseAssignment();
            }
            declarators.Add(new VariableDeclarator(name.Text, initializer, name.Position));
        } while (Match(TokenKind.Comma));
        RequireEnd();
        return new VariableDeclaration(kind, declarators, temporary, typeToken.Position);
    }

    private Expression ParseCompleteExpression()
    {
        var expression = ParseSequence();
        RequireEnd();
        return expression;
    }

    /// <summary>
    /// The comma operator has the lowest precedence and groups left, so a=1, b=2 becomes a
    /// BinaryExpression with operator ','. It is reached only from full expressions, parentheses
    /// and the middle of a conditional.
    /// </summary>
    private Expression ParseSequence()
    {
        var expression = ParseAssignment();
        while (Match(TokenKind.Comma, out var operatorToken))
        {
            expression = new BinaryExpression(expression, operatorToken.Text, ParseAssignment(), operatorToken.Position);
        }
        return expression;
    }

    /// <summary>
    /// Assignment is right-associative: a = b += 1 parses as a = (b += 1). The left side must come
    /// out of ParseConditional as a NameExpression, so a + 1 = 2 and f() = 1 are rejected, while
    /// (a) = 1 passes because parentheses return the inner name.
    /// </summary>
    private Expression ParseAssignment()
    {
        var left = ParseConditional();
        if (Current.Kind == TokenKind.Operator && AssignmentOperators.Contains(Current.Text))
        {
            var operatorToken = Advance();
            if (left is not NameExpression name)
            {
                throw Error("代入先は変数でなければなりません", operatorToken.Position);
            }
            return new AssignmentExpression(name, operatorToken.Text, ParseAssignment(), operatorToken.Position);
        }
        return left;
    }

    /// <summary>
    /// The middle part may be a sequence because ':' delimits it. The else part recurses into
    /// ParseConditional, so a ? b : c ? d : e groups as a ? b : (c ? d : e), and an assignment
    /// there needs parentheses.
    /// </summary>
    private Expression ParseConditional()
    {
        var condition = ParseBinary(1);
        if (!Match(TokenKind.Question, out var operatorToken))
        {
            return condition;
        }
        var whenTrue = ParseSequence();
        Require(TokenKind.Colon, "条件演算子に ':' が必要です");
        return new ConditionalExpression(condition, whenTrue, ParseConditional(), operatorToken.Position);
    }

    /// <summary>
    /// A higher number binds tighter. Any other operator, including the assignment operators, gets
    /// -1, which is below every minimum ParseBinary is called with, so it ends the loop.
    /// </summary>
    private static int GetPrecedence(string op) => op switch
    {
        "||" => 1,
        "&&" => 2,
        "|" => 3,
        "^" => 4,
        "&" => 5,
        "==" or "!=" => 6,
        "<" or ">" or "<=" or ">=" => 7,
        "<<" or ">>" => 8,
        "+" or "-" => 9,
        "*" or "/" or "%" => 10,
        _ => -1
    };

    /// <summary>
    /// Uses precedence climbing, parsing each right operand with a minimum one above the operator's
    /// own so equal levels group left. In 1 - 2 - 3, the right side of the first '-' is parsed at
    /// minimum 10 and yields just 2, then the loop builds (1-2)-3. In 1 + 2 * 3, the right side at
    /// minimum 10 takes 2 * 3.
    /// </summary>
    private Expression ParseBinary(int minimumPrecedence)
    {
        var left = ParseUnary();
        while (Current.Kind == TokenKind.Operator && GetPrecedence(Current.Text) >= minimumPrecedence)
        {
            var operatorToken = Advance();
            var precedence = GetPrecedence(operatorToken.Text);
            left = new BinaryExpression(left, operatorToken.Text, ParseBinary(precedence + 1), operatorToken.Position);
        }
        return left;
    }

    private Expression ParseUnary()
    {
        // Prefix operators recurse, so - -x nests twice, and unary operators bind tighter than any
        // binary operator.
        if (Current.Kind == TokenKind.Operator && Current.Text is "+" or "-" or "!" or "~")
        {
            var operatorToken = Advance();
            return new UnaryExpression(operatorToken.Text, ParseUnary(), operatorToken.Position);
        }
        return ParsePrimary();
    }

    private Expression ParsePrimary()
    {
        var token = Current;
        if (Match(TokenKind.Integer))
        {
            // The lexer's Value is cast by token kind, so an Integer token is expected to carry a
            // long, a String token a string, and a Boolean token a bool.
            return new LiteralExpression(ScriptValue.From((long)token.Value!), token.Position);
        }
        if (Match(TokenKind.String))
        {
            return new LiteralExpression(ScriptValue.From((string)token.Value!), token.Position);
        }
        if (Match(TokenKind.Boolean))
        {
            return new LiteralExpression(ScriptValue.From((bool)token.Value!), token.Position);
        }
        if (Match(TokenKind.Identifier))
        {
            // An identifier followed directly by '(' is a call. Otherwise it is a variable
            // reference.
            if (!Match(TokenKind.LeftParen))
            {
                return new NameExpression(token.Text, token.Position);
            }
            var arguments = new List<Expression>();
            if (!Match(TokenKind.RightParen))
            {
                do
                {
                    // Arguments use ParseAssignment so that commas separate them. f((a, b)) passes
                    // a single sequence argument.
                    arguments.Add(ParseAssignment());
                } while (Match(TokenKind.Comma));
                Require(TokenKind.RightParen, "関数呼び出しを閉じる ')' が必要です");
            }
            return new CallExpression(token.Text, arguments, token.Position);
        }
        if (Match(TokenKind.LeftParen))
        {
            var expression = ParseSequence();
            Require(TokenKind.RightParen, "式を閉じる ')' が必要です");
            return expression;
        }
        // The error uses the token captured before any Match. For example, 1 + arrives here with
        // the synthetic EndOfLine token at the last token's position.
        throw Error("式が必要です", token.Position);
    }
}
