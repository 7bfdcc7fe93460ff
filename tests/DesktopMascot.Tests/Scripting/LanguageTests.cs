/*
 * Runs scripts through ScriptCompiler and Interpreter against RecordingRuntime, which collects
 * balloon text, host calls and the font size. The tests check the built-in function groups,
 * argument-count and unknown-name errors with their line, operator precedence, kind conversion,
 * short-circuiting, runtime error messages and lexer escapes. As the expected outputs show, "#"
 * lines are code and "#=" writes a value to the balloon.
 */
using DesktopMascot.Scripting.Diagnostics;
using DesktopMascot.Scripting.Lexing;
using DesktopMascot.Scripting.Runtime;

namespace DesktopMascot.Tests.Scripting;

public class BuiltinTests
{
    /// <summary>
    /// Compile errors fail the test with every diagnostic message on its own line. Runtime errors
    /// propagate for the tests that expect them.
    /// </summary>
    internal static async Task<RecordingRuntime> RunAsync(string source)
    {
        var compilation = new ScriptCompiler().Compile(source, "test.mct");
        Assert.True(compilation.Success, string.Join("\n", compilation.Diagnostics.Select(x => x.Message)));
        var runtime = new RecordingRuntime();
        await new Interpreter(runtime).RunAsync(compilation.Program!);
        return runtime;
    }

    [Fact]
    public async Task CoreGroupReachesTheEnvironment()
    {
        var runtime = await RunAsync("""
            #= "" + screenWidth() + "x" + screenHeight() + " " + scriptPath()
            #fontSize(20)
            #fontColor(300, 0, 5)
            #fontBold(true)
            #= fontSize(22), " " + now("yyyy/MM/dd(ddd) HH:mm")
            #fontReset()
            #= eval("1 + 2 * 3")
            """);

        // The balloon gets the screen size and script path from the recording runtime, then the
        // now() text, then 7 from eval. fontSize(22) before the comma adds nothing to the balloon.
        // fontColor's 300 is recorded as 255. fontReset records colour 0,0,0 and bold False and
        // sets the size to 14, and size changes appear only in FontSize, never in Calls.
        Assert.Equal("1920x1080 test.mct 2026/05/03(日) 09:057", runtime.Balloon.ToString());
        Assert.Equal(["color:255,0,5", "bold:True", "color:0,0,0", "bold:False"], runtime.Calls);
        Assert.Equal(14, runtime.FontSize);
    }

    [Fact]
    public async Task ObjectGroupPassesNamesOrNull()
    {
        var runtime = await RunAsync("""
            #clear()
            #show("balloon")
            #hide()
            #showAuto(true)
            #move("tokino", 10, 20)
            #move("balloon", 1, 2, 300)
            #expression("smile")
            #= left("tokino") + top("tokino") + width("tokino") + height("tokino")
            """);

        // The four geometry values are numbers, so + adds them to 730 instead of joining them as
        // text.
        Assert.Equal("730", runtime.Balloon.ToString());
        // An omitted optional name argument is recorded as null, and so is move's missing fourth
        // argument.
        Assert.Equal(["clear:null", "show:balloon", "hide:null", "showAuto:True", "move:tokino,10,20,null", "move:balloon,1,2,300", "expression:smile"], runtime.Calls);
    }

    [Fact]
    public async Task FlowExternalAndAiGroupsReachTheirHosts()
    {
        var runtime = await RunAsync("""
            #waitEffects()
            #waitClick()
            #waitLink(500)
            #interactive(false)
            #= "" + shell("https://example.com") + " " + plugin("clock", "now", "utc")
            #= "" + aiAvailable() + " " + ai("やあ") + " " + recall("猫")
            #remember("猫が好き")
            #exit()
            """);

        // shell prints true, while plugin, ai and recall print the recording runtime's echoes of
        // their arguments. Only shell and remember, of these, reach Calls, and waitClick without
        // an argument records null.
        Assert.Equal("true clock.now(utc)true AI:やあ recalled:猫", runtime.Balloon.ToString());
        Assert.Equal(["waitEffects:", "waitClick:null", "waitLink:500", "interactive:False", "shell:https://example.com", "remember:猫が好き", "exit:"], runtime.Calls);
    }

    [Theory]
    [InlineData("#fontColor(1, 2)", "fontColor() の引数は 3 個です")]
    [InlineData("#move(\"tokino\")", "move() の引数は 3 または 4 個です")]
    [InlineData("#waitClick(1, 2)", "waitClick() の引数は 0 または 1 個です")]
    [InlineData("#plugin(\"a\")", "plugin() の引数は 3 個です")]
    [InlineData("#nothing()", "関数 'nothing' は存在しません")]
    public async Task WrongArgumentCountsAndUnknownNamesFailWithTheLine(string line, string message)
    {
        var error = await Assert.ThrowsAsync<ScriptExecutionException>(() => RunAsync("ok\n" + line));

        Assert.Equal(message, error.Message);
        Assert.Equal(2, error.Position.Line);
    }
}

public class LanguageRuleTests
{
    /// <summary>
    /// "1 | 2 ^ 3 &amp; 1" gives 3 because &amp; binds tighter than ^, and ^ tighter than |: 3
    /// &amp; 1 = 1, 2 ^ 1 = 3, 1 | 3 = 3. "10 - 3 - 2" giving 5 shows left associativity, and the
    /// ternary groups to the right.
    /// </summary>
    [Theory]
    [InlineData("1 + 2 * 3", "7")]
    [InlineData("(1 + 2) * 3", "9")]
    [InlineData("10 - 3 - 2", "5")]
    [InlineData("1 | 2 ^ 3 & 1", "3")]
    [InlineData("1 + 1 == 2 && 3 < 4", "true")]
    [InlineData("false ? 1 : true ? 2 : 3", "2")]
    [InlineData("-2 * -3", "6")]
    public async Task OperatorPrecedenceAndAssociativity(string expression, string expected)
        => Assert.Equal(expected, (await BuiltinTests.RunAsync("#= " + expression)).Balloon.ToString());

    [Fact]
    public async Task RightOperandTakesTheLeftKindAndAssignmentKeepsTheVariableKind()
    {
        var runtime = await BuiltinTests.RunAsync("""
            #= 1 + "2"
            #= " " + "1" + 2 + " "
            #= true == "false"
            #string s = 5
            #s += 1
            #= " " + s
            """);

        // The pieces are 3, " 12 ", true and " 51". In 1 + "2" the string becomes an integer, and
        // s stays a string after = 5 and += 1.
        Assert.Equal("3 12 true 51", runtime.Balloon.ToString());
    }

    [Fact]
    public async Task LogicalOperatorsShortCircuit()
    {
        // An undeclared function throws, as the name-error case shows, so this output proves the
        // right side was never evaluated.
        var runtime = await BuiltinTests.RunAsync("#= false && missing()\n#= true || missing()");

        Assert.Equal("falsetrue", runtime.Balloon.ToString());
    }

    [Theory]
    [InlineData("#= 1 / 0", "0 で除算できません")]
    [InlineData("#= 1 % 0", "0 で除算できません")]
    [InlineData("#= \"abc\" * 2", "文字列 'abc' を整数へ変換できません")]
    [InlineData("#int a\n#int a", "変数 'a' は既に宣言されています")]
    [InlineData("#= b", "変数 'b' は宣言されていません")]
    public async Task RuntimeErrorsStopWithTheirMessage(string source, string message)
    {
        var error = await Assert.ThrowsAsync<ScriptExecutionException>(() => BuiltinTests.RunAsync(source));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void UnknownEscapesFailInMessagesAndAreKeptInStrings()
    {
        var lexer = new Lexer();
        // In plain text an unknown escape is a lex error at column 3, where q sits, on the line
        // number passed in.
        var error = Assert.Throws<ScriptLexException>(() => lexer.LexLine(@"a\q", 4));
        Assert.Equal((4, 3), (error.Position.Line, error.Position.Column));

        // Inside a string literal, \q drops its backslash and keeps q, while \n becomes a newline.
        Assert.Equal("q\n", lexer.LexLine("#= \"\\q\\n\"", 1).Tokens[0].Value);
        // In text, \\ gives a backslash, \# a literal #, and \n a newline.
        Assert.Equal(@"\#x" + "\n", lexer.LexLine(@"\\\#x\n", 1).Text);
    }
}
