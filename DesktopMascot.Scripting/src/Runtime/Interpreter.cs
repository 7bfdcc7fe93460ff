/*
 * Walks a parsed script's statement tree and evaluates its expressions, keeping variables in a
 * ScriptScope and handing output, function calls and mascot, balloon, button and link declarations
 * to an IScriptRuntime host. RunAsync passes the program's statements to RunStatementsAsync, which
 * recurses for if, while and for bodies and calls EvaluateAsync for each expression, which in turn
 * recurses through operators, assignments and calls. Break and continue travel as private
 * exceptions up to the nearest enclosing loop. Other failures, apart from cancellation and open
 * requests, are wrapped once into a ScriptExecutionException carrying the failing statement's
 * position.
 */
using DesktopMascot.Scripting.Hosting;
using DesktopMascot.Scripting.Parsing;

namespace DesktopMascot.Scripting.Runtime;

public sealed class Interpreter
{
    private readonly IScriptRuntime _runtime;
    private readonly ScriptScope _scope;
    /// <summary>
    /// Names this interpreter instance has declared, compared case-sensitively, so a first
    /// declaration can adopt a value already in the scope while a repeat one reaches Declare and
    /// throws.
    /// </summary>
    private readonly HashSet<string> _declared = new(StringComparer.Ordinal);

    public Interpreter(IScriptRuntime runtime, ScriptScope? scriptScope = null)
    {
        _runtime = runtime;
        // Without a given scope the interpreter starts empty and has no repository, so loading and
        // saving do nothing.
        _scope = scriptScope ?? new ScriptScope();
    }

    /// <summary>
    /// Live read-only view of the scope, temporary names included; it reflects later changes rather
    /// than being a snapshot.
    /// </summary>
    public IReadOnlyDictionary<string, ScriptValue> Variables => _scope.Values;

    public async Task RunAsync(ScriptProgram program, CancellationToken cancellationToken = default)
    {
        // A break or continue outside any loop propagates out of here as its signal exception,
        // since nothing above a loop catches it.
        await RunStatementsAsync(program.Statements, cancellationToken);
    }

    private async Task RunStatementsAsync(IReadOnlyList<Statement> statements, CancellationToken cancellationToken)
    {
        foreach (var statement in statements)
        {
            // Cancellation is checked before each statement, so a long list stops between
            // statements; awaited host calls also receive the token.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                switch (statement)
                {
                    case MessageStatement message:
                        await _runtime.WriteMessageAsync(message.Text, message.AppendNewLine, cancellationToken);
                        break;

                    case VariableDeclaration declaration:
                        foreach (var variable in declaration.Variables)
                        {
                            // A name already held (loaded, or left by an earlier run or another
                            // file) keeps its value; a second declaration in this run still throws.
                            if (_declared.Add(variable.Name) && _scope.Contains(variable.Name))
                            {
                                continue;
                            }

                            // Variables are declared one at a time, so an initializer can read a
                            // variable declared earlier in the same statement; a missing
                            // initializer gives the kind's default.
                            var value = variable.Initializer is null
                                ? ScriptValue.Default(declaration.ValueKind)
                                : (await EvaluateAsync(variable.Initializer, cancellationToken)).ConvertTo(declaration.ValueKind);
                            _scope.Declare(variable.Name, value, declaration.IsTemporary);
                        }

                        break;

                    case ExpressionStatement expression:
                        var result = await EvaluateAsync(expression.Expression, cancellationToken);
                        // Only statements marked to display send their value to the host; the rest
                        // run for side effects such as assignments or calls.
                        if (expression.DisplayResult)
                        {
                            await _runtime.WriteValueAsync(result, cancellationToken);
                        }

                        break;

                    case CommandStatement command:
                        throw new ScriptRuntimeException($"コマンド '{command.Name}' はまだ実行できません");

                    case MascotDeclaration mascot:
                        // Arguments are evaluated in order before the host call, so the host
                        // receives finished values, not expressions.
                        await _runtime.DeclareMascotAsync(await EvaluateArgumentsAsync(mascot.Arguments, cancellationToken), cancellationToken);
                        break;

                    case BalloonDeclaration balloon:
                        await _runtime.DeclareBalloonAsync(await EvaluateArgumentsAsync(balloon.Arguments, cancellationToken), cancellationToken);
                        break;

                    case ButtonDeclaration button:
                        // The action is not evaluated now: the host gets a callback that evaluates
                        // it later against this interpreter's scope, so it sees variable values as
                        // they are when invoked, and its errors are not wrapped by the statement
                        // catch below.
                        await _runtime.DeclareButtonAsync(await EvaluateArgumentsAsync(button.Arguments, cancellationToken), callbackCancellationToken => EvaluateAsync(button.Action, callbackCancellationToken), cancellationToken);
                        break;

                    case LinkDeclaration link:
                        // The link text is evaluated immediately, while the action is deferred
                        // like a button's.
                        await _runtime.DeclareLinkAsync(await EvaluateAsync(link.Text, cancellationToken), callbackCancellationToken => EvaluateAsync(link.Action, callbackCancellationToken), cancellationToken);
                        break;

                    case IfStatement ifStatement:
                        foreach (var branch in ifStatement.Branches)
                        {
                            // Branches are tried in order and a null condition acts as else; only
                            // the first true branch runs and later conditions are never evaluated.
                            var execute = branch.Condition is null || (await EvaluateAsync(branch.Condition, cancellationToken)).AsBoolean();
                            if (execute)
                            {
                                await RunStatementsAsync(branch.Statements, cancellationToken);
                                // Leaves the branch loop only, not the enclosing statement list.
                                break;
                            }
                        }

                        break;

                    case WhileStatement loop:
                        // The condition is tested before each pass, so a condition false at the
                        // start runs the body zero times.
                        while ((await EvaluateAsync(loop.Condition, cancellationToken)).AsBoolean())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // A signal from a nested loop is caught by that inner loop first; here
                            // continue just ends this pass and re-tests the condition.
                            try
                            {
                                await RunStatementsAsync(loop.Statements, cancellationToken);
                            }
                            catch (ContinueSignal)
                            {
                            }
                            catch (BreakSignal)
                            {
                                break;
                            }
                        }

                        break;

                    case ForStatement loop:
                        if (loop.Initializer is not null)
                        {
                            // The initializer runs as a one-statement list to get the same
                            // dispatch and error wrapping; there is one flat scope, so a variable
                            // it declares remains after the loop.
                            await RunStatementsAsync([loop.Initializer], cancellationToken);
                        }

                        // A missing condition loops until a break.
                        while (loop.Condition is null || (await EvaluateAsync(loop.Condition, cancellationToken)).AsBoolean())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // The flag defers the break past the catch so that continue still
                            // reaches the step below while break skips it; e.g. for i = 0 to 2
                            // with continue at i == 1, the step still advances i to 2.
                            var shouldBreak = false;
                            try
                            {
                                await RunStatementsAsync(loop.Statements, cancellationToken);
                            }
                            catch (ContinueSignal)
                            {
                            }
                            catch (BreakSignal)
                            {
                                shouldBreak = true;
                            }

                            if (shouldBreak)
                            {
                                break;
                            }

                            if (loop.Step is not null)
                            {
                                // The step's value is discarded.
                                await EvaluateAsync(loop.Step, cancellationToken);
                            }
                        }

                        break;

                    case BreakStatement:
                        // Thrown as exceptions so they unwind the nested RunStatementsAsync calls
                        // up to the closest loop.
                        throw new BreakSignal();

                    case ContinueStatement:
                        throw new ContinueSignal();

                    default:
                        throw new ScriptRuntimeException($"未対応の文です: {statement.GetType().Name}");
                }
            }
            catch (BreakSignal)
            {
                // These pass through unchanged: signals must reach their loop, and an already
                // wrapped error keeps the innermost statement's position instead of being
                // rewrapped by each enclosing if or loop.
                throw;
            }
            catch (ContinueSignal)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ScriptExecutionException)
            {
                throw;
            }
            catch (ScriptOpenRequest)
            {
                // open() leaves the script for the host, which switches to the target.
                throw;
            }
            catch (Exception exception)
            {
                // Anything else, such as an undeclared-variable error or an OverflowException from
                // checked arithmetic, is wrapped with this statement's position and kept as the
                // inner exception.
                throw new ScriptExecutionException(exception.Message, statement.Position, exception);
            }
        }
    }

    /// <summary>
    /// Public so deferred callbacks can evaluate against this interpreter's scope; errors here
    /// carry no position unless a running statement wraps them.
    /// </summary>
    public async Task<ScriptValue> EvaluateAsync(Expression expression, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A conditional evaluates only the chosen arm.
        return expression switch
        {
            LiteralExpression literal => literal.Value,
            NameExpression name => GetVariable(name.Name),
            UnaryExpression unary => EvaluateUnary(unary.Operator, await EvaluateAsync(unary.Operand, cancellationToken)),
            BinaryExpression binary => await EvaluateBinaryAsync(binary, cancellationToken),
            AssignmentExpression assignment => await EvaluateAssignmentAsync(assignment, cancellationToken),
            ConditionalExpression conditional => (await EvaluateAsync(conditional.Condition, cancellationToken)).AsBoolean()
                ? await EvaluateAsync(conditional.WhenTrue, cancellationToken)
                : await EvaluateAsync(conditional.WhenFalse, cancellationToken),
            CallExpression call => await _runtime.InvokeAsync(call.Name, await EvaluateArgumentsAsync(call.Arguments, cancellationToken), cancellationToken),
            _ => throw new ScriptRuntimeException($"未対応の式です: {expression.GetType().Name}"),
        };
    }

    private async Task<ScriptValue> EvaluateBinaryAsync(BinaryExpression expression, CancellationToken cancellationToken)
    {
        // Comma evaluates both sides left to right and yields the right one, e.g. (a = 1, a + 1)
        // gives 2.
        if (expression.Operator == ",")
        {
            _ = await EvaluateAsync(expression.Left, cancellationToken);
            return await EvaluateAsync(expression.Right, cancellationToken);
        }

        var left = await EvaluateAsync(expression.Left, cancellationToken);
        // && and || short-circuit: the right side is skipped when the left decides, and the result
        // is always a Boolean.
        if (expression.Operator == "&&" && !left.AsBoolean())
        {
            return ScriptValue.From(false);
        }

        if (expression.Operator == "||" && left.AsBoolean())
        {
            return ScriptValue.From(true);
        }

        var right = await EvaluateAsync(expression.Right, cancellationToken);
        return ApplyBinary(left, expression.Operator, right);
    }

    private async Task<ScriptValue> EvaluateAssignmentAsync(AssignmentExpression expression, CancellationToken cancellationToken)
    {
        // Reading first makes assignment to an undeclared name fail and fixes the result kind,
        // since the new value is converted to the variable's kind. Compound operators drop the
        // trailing '=', e.g. with a = 1, a += (a = 5) reads 1, computes 6 and stores 6.
        var current = GetVariable(expression.Target.Name);
        var value = await EvaluateAsync(expression.Value, cancellationToken);
        var result = expression.Operator == "="
            ? value.ConvertTo(current.Kind)
            : ApplyBinary(current, expression.Operator[..^1], value).ConvertTo(current.Kind);
        _scope.Set(expression.Target.Name, result);
        return result;
    }

    /// <summary>
    /// + and - coerce to integer; - is checked, so negating the minimum integer throws; ~ is
    /// bitwise complement.
    /// </summary>
    private static ScriptValue EvaluateUnary(string op, ScriptValue value) => op switch
    {
        "+" => ScriptValue.From(value.AsInteger()),
        "-" => ScriptValue.From(checked(0 - value.AsInteger())),
        "!" => ScriptValue.From(!value.AsBoolean()),
        "~" => ScriptValue.From(~value.AsInteger()),
        _ => throw new ScriptRuntimeException($"未対応の単項演算子です: {op}"),
    };

    private static ScriptValue ApplyBinary(ScriptValue left, string op, ScriptValue unconvertedRight)
    {
        // After the right operand is converted against the left, the left operand's kind alone
        // chooses the comparison and arithmetic branches below.
        var right = left.ConvertRightOperand(unconvertedRight);
        if (op is "==" or "!=")
        {
            // Any kind other than the three listed compares unequal, so == gives false and !=
            // gives true.
            var equal = left.Kind switch
            {
                ScriptValueKind.Integer => left.AsInteger() == right.AsInteger(),
                ScriptValueKind.String => left.AsString() == right.AsString(),
                ScriptValueKind.Boolean => left.AsBoolean() == right.AsBoolean(),
                _ => false,
            };
            return ScriptValue.From(op == "==" ? equal : !equal);
        }

        if (op is "<" or ">" or "<=" or ">=")
        {
            // Strings compare ordinally by character code, e.g. "B" < "a" is true; other kinds
            // compare as integers.
            var compare = left.Kind == ScriptValueKind.String
                ? string.CompareOrdinal(left.AsString(), right.AsString())
                : left.AsInteger().CompareTo(right.AsInteger());
            return ScriptValue.From(op switch
            {
                "<" => compare < 0,
                ">" => compare > 0,
                "<=" => compare <= 0,
                _ => compare >= 0,
            });
        }

        // Reached when the left side did not decide the result in EvaluateBinaryAsync, or from a
        // compound assignment; both sides are already evaluated.
        if (op is "&&" or "||")
        {
            return ScriptValue.From(op == "&&"
                ? left.AsBoolean() && right.AsBoolean()
                : left.AsBoolean() || right.AsBoolean());
        }

        // Only + concatenates, and only with a string on the left; other operators fall through to
        // integer arithmetic.
        if (left.Kind == ScriptValueKind.String && op == "+")
        {
            return ScriptValue.From(left.AsString() + right.AsString());
        }

        var a = left.AsInteger();
        var b = right.AsInteger();
        // +, - and * are checked, so overflow throws; / and % truncate toward zero, e.g. -7 / 2 is
        // -3 and -7 % 2 is -1; C# masks shift counts to the integer type's width.
        return op switch
        {
            "+" => ScriptValue.From(checked(a + b)),
            "-" => ScriptValue.From(checked(a - b)),
            "*" => ScriptValue.From(checked(a * b)),
            "/" => b == 0 ? throw new ScriptRuntimeException("0 で除算できません") : ScriptValue.From(a / b),
            "%" => b == 0 ? throw new ScriptRuntimeException("0 で除算できません") : ScriptValue.From(a % b),
            "&" => ScriptValue.From(a & b),
            "|" => ScriptValue.From(a | b),
            "^" => ScriptValue.From(a ^ b),
            "<<" => ScriptValue.From(a << (int)b),
            ">>" => ScriptValue.From(a >> (int)b),
            _ => throw new ScriptRuntimeException($"型 {left.Kind} に演算子 '{op}' は使用できません"),
        };
    }

    private ScriptValue GetVariable(string name) => _scope.Get(name);

    private async Task<IReadOnlyList<ScriptValue>> EvaluateArgumentsAsync(IReadOnlyList<Expression> arguments, CancellationToken cancellationToken)
    {
        // Arguments are awaited one after another, so side effects of earlier ones are visible to
        // later ones.
        var values = new List<ScriptValue>(arguments.Count);
        foreach (var argument in arguments)
        {
            values.Add(await EvaluateAsync(argument, cancellationToken));
        }

        return values;
    }

    /// <summary>
    /// Private, so only this class's loops can name and catch these signals.
    /// </summary>
    private sealed class BreakSignal : Exception
    {
    }

    private sealed class ContinueSignal : Exception
    {
    }
}
