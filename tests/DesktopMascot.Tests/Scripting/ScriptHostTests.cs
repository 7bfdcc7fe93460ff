using System.Text;
using DesktopMascot.Data.Repositories;
using DesktopMascot.Scripting.Diagnostics;
using DesktopMascot.Scripting.Hosting;
using DesktopMascot.Scripting.IO;
using DesktopMascot.Scripting.Runtime;

namespace DesktopMascot.Tests.Scripting;

public sealed class ScriptHostTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mct-").FullName;
    private readonly List<RecordingRuntime> _runtimes = [];

    public void Dispose() => Directory.Delete(_folder, true);

    private readonly StringBuilder _balloon = new();

    private string Output => _balloon.ToString();

    private ScriptHost CreateHost(ScriptScope? scope = null)
    {
        scope ??= new ScriptScope();
        return new ScriptHost(new ScriptFileReader(), new ScriptCompiler(), scope, (path, host) =>
        {
            var runtime = new RecordingRuntime(path, host, scope, _balloon);
            _runtimes.Add(runtime);
            return runtime;
        });
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    [Fact]
    public async Task ScriptFileRunsMessagesValuesControlFlowAndDeclaredActions()
    {
        var path = Write("main.mct", """
            ## coding: utf-8
            こんにちは
            続けて\
            表示
            #int count = 0, picked
            #= 1 + 2 * 3
            #if (count == 1)
            いち
            #elseif (count == 0)
            ゼロ
            #else
            その他
            #endif
            #while (count < 10)
            #count += 1
            #if (count == 2)
            #continue
            #endif
            #if (count == 4)
            #break
            #endif
            #= count
            #endwhile
            #for (int i = 0; i < 5; i += 1)
            #if (i == 1)
            #continue
            #endif
            #if (i == 3)
            #break
            #endif
            #= i
            #endfor
            #button(0, 0, 10, 10, "a", "b", "c", "d", "押す"): picked = 1
            #link("リンク"): picked = 2
            """);
        await CreateHost().RunAsync(path);

        var runtime = Assert.Single(_runtimes);
        Assert.Equal("こんにちは\n続けて表示\n7ゼロ\n1302", runtime.Balloon.ToString());
        Assert.Equal(["button:押す", "link:リンク"], runtime.Calls);
        await runtime.Actions[1](CancellationToken.None);
        Assert.Equal(1, (await runtime.Actions[0](CancellationToken.None)).AsInteger());
    }

    [Fact]
    public async Task OpenReplacesTheScriptAndCallReturnsToTheCaller()
    {
        Write("sub/called.mct", "B\n#open(\"../opened.mct\")\n");
        Write("opened.mct", "C\n");
        Write("next.mct", "D\n");
        var path = Write("main.mct", "A\n#call(\"sub/called.mct\")\nA2\n#open(\"next.mct\")\nA3\n");

        await CreateHost().RunAsync(path);

        // The open inside the called script replaces only that script; the caller goes on.
        Assert.Equal("A\nB\nC\nA2\nD\n", Output);
    }

    [Fact]
    public async Task FileWithErrorsRaisesCompilationFailedAndRunsNothing()
    {
        var path = Write("bad.mct", "最初\n#= 1 +\n#= \"abc\nok\n");
        var host = CreateHost();
        IReadOnlyList<ScriptDiagnostic>? reported = null;
        host.CompilationFailed += (_, diagnostics) => reported = diagnostics;

        var error = await Assert.ThrowsAsync<ScriptCompilationException>(() => host.RunAsync(path));

        Assert.Same(reported, error.Diagnostics);
        Assert.Equal([("MCT0201", 2), ("MCT0101", 3)], error.Diagnostics.Select(x => (x.Code, x.Line)));
        Assert.Empty(_runtimes);

        var unclosed = new ScriptCompiler().Compile("#if (true)\nx\n", "u.mct");
        Assert.False(unclosed.Success);
        Assert.Equal(("MCT0202", 1), (unclosed.Diagnostics[0].Code, unclosed.Diagnostics[0].Line));
        var threeArguments = new ScriptCompiler().Compile("#mascot(\"tokino\", \"smile.png\", 10)\n", "m.mct");
        Assert.Equal("mascot() の引数は 1、2、4 個です", Assert.Single(threeArguments.Diagnostics).Message);
    }

    [Fact]
    public async Task WatcherRerunsTheFileAfterItChanges()
    {
        var path = Write("watched.mct", "one\n");
        var host = CreateHost();
        using var watcher = new ScriptWatcher(host);
        watcher.Watch(path);

        Write("watched.mct", "two\n");
        for (var i = 0; i < 100 && !Output.Contains("two"); i++) await Task.Delay(50);

        Assert.Equal("two\n", Output);
    }

    [Fact]
    public async Task SavingWhileTheScriptWaitsForInputCancelsItAndRunsTheNewText()
    {
        var path = Write("waiting.mct", "one\n#waitClick(60000)\nlate\n");
        var host = CreateHost();
        using var watcher = new ScriptWatcher(host);
        watcher.Watch(path);
        var first = host.RunAsync(path);
        for (var i = 0; i < 100 && !Output.Contains("one"); i++) await Task.Delay(20);

        Write("waiting.mct", "two\n");
        for (var i = 0; i < 100 && !Output.Contains("two"); i++) await Task.Delay(50);

        Assert.Equal("one\ntwo\n", Output);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
    }

    [Fact]
    public async Task ADeclaringScriptCountsOnAcrossRunsAndSavedGlobals()
    {
        using var database = await TestDatabase.CreateAsync();
        var path = Write("counter.mct", "#int visits = 0\n#visits += 1\n#= visits\n");
        var scope = new ScriptScope(new ScriptGlobalRepository(database));
        var host = CreateHost(scope);
        await host.RunAsync(path);
        await host.RunAsync(path);
        await scope.SaveAsync();

        var loaded = new ScriptScope(new ScriptGlobalRepository(database));
        await loaded.LoadAsync();
        await CreateHost(loaded).RunAsync(path);

        Assert.Equal("123", Output);
    }

    [Fact]
    public async Task GlobalsAreSavedAndLoadedWithoutTemporaryOnes()
    {
        using var database = await TestDatabase.CreateAsync();
        var scope = new ScriptScope(new ScriptGlobalRepository(database));
        await CreateHost(scope).RunAsync(Write("g.mct", "#int visits = 3\n#temp string note = \"x\"\n#bool seen = true\n"));
        await scope.SaveAsync();

        var loaded = new ScriptScope(new ScriptGlobalRepository(database));
        await loaded.LoadAsync();

        Assert.Equal(["seen", "visits"], loaded.Values.Keys.Order());
        Assert.Equal(3, loaded.Get("visits").AsInteger());
        Assert.True(loaded.Get("seen").AsBoolean());
    }
}

public class ScriptFileReaderTests
{
    private static readonly ScriptFileReader Reader = new();

    static ScriptFileReaderTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Fact]
    public void DecodesUtf8WithAndWithoutBomAndUtf16()
    {
        Assert.Equal(new ScriptFile("あいう", ScriptEncoding.Utf8), Reader.Decode([0xef, 0xbb, 0xbf, .. Encoding.UTF8.GetBytes("あいう")]));
        Assert.Equal(new ScriptFile("あいう", ScriptEncoding.Utf8), Reader.Decode(Encoding.UTF8.GetBytes("あいう")));
        Assert.Equal(new ScriptFile("あいう", ScriptEncoding.Utf16LittleEndian), Reader.Decode([0xff, 0xfe, .. Encoding.Unicode.GetBytes("あいう")]));
        Assert.Equal(new ScriptFile("あいう", ScriptEncoding.Utf16BigEndian), Reader.Decode([0xfe, 0xff, .. Encoding.BigEndianUnicode.GetBytes("あいう")]));
    }

    [Fact]
    public void DecodesCp932WithAndWithoutTheMagicComment()
    {
        var cp932 = Encoding.GetEncoding(932);
        Assert.Equal(new ScriptFile("こんにちは", ScriptEncoding.Cp932), Reader.Decode(cp932.GetBytes("こんにちは")));
        var declared = "## coding: cp932\nテスト";
        Assert.Equal(new ScriptFile(declared, ScriptEncoding.Cp932), Reader.Decode(cp932.GetBytes(declared)));
    }
}
