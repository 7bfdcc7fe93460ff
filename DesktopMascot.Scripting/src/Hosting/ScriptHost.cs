/*
 * Runs script files one at a time. RunAsync cancels the active run, waits on a single-slot gate,
 * and runs under a linked token source that Cancel trips. Each file is read, compiled and
 * interpreted with a fresh runtime from the factory, and that runtime is disposed afterwards if it
 * is disposable. A ScriptOpenRequest thrown while a file runs switches execution to another file,
 * resolved against the current one. CallAsync bypasses the gate and the token source and uses only
 * the token it is given.
 */
using DesktopMascot.Scripting.Diagnostics;
using DesktopMascot.Scripting.IO;
using DesktopMascot.Scripting.Runtime;
namespace DesktopMascot.Scripting.Hosting;

public sealed class ScriptHost
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ScriptFileReader _reader;
    private readonly ScriptCompiler _compiler;
    private readonly ScriptScope _scope;
    private readonly Func<string, ScriptHost, IScriptRuntime> _runtimeFactory;
    /// <summary>
    /// Token source of the run holding the gate; reset to null in RunAsync's finally.
    /// </summary>
    private CancellationTokenSource? _current;

    public ScriptHost(ScriptFileReader reader, ScriptCompiler compiler, ScriptScope scope, Func<string, ScriptHost, IScriptRuntime> runtimeFactory)
    {
        _reader = reader;
        _compiler = compiler;
        _scope = scope;
        _runtimeFactory = runtimeFactory;
    }

    public event EventHandler<IReadOnlyList<ScriptDiagnostic>>? CompilationFailed;

    public async Task RunAsync(string path, CancellationToken cancellationToken = default)
    {
        // The run that holds the gate is cancelled first, so this one starts at once.
        Cancel();
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _current?.Dispose();
            _current = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            await ExecuteTransitionsAsync(Path.GetFullPath(path), _current.Token);
        }
        finally
        {
            _current?.Dispose();
            _current = null;
            _gate.Release();
        }
    }

    public Task CallAsync(string path, string callerPath, CancellationToken cancellationToken)
        => ExecuteTransitionsAsync(Resolve(path, callerPath), cancellationToken);

    public void Cancel() => _current?.Cancel();

    /// <summary>
    /// An open request replaces the current file instead of nesting, so the loop ends only when a
    /// file finishes without one; exceptions of other types propagate.
    /// </summary>
    private async Task ExecuteTransitionsAsync(string path, CancellationToken cancellationToken)
    {
        var currentPath = path;
        while (true)
        {
            // A relative request resolves against the file that made it: "b.txt" requested from
            // /s/a.txt becomes /s/b.txt.
            try { await ExecuteOneAsync(currentPath, cancellationToken); break; }
            catch (ScriptOpenRequest request) { currentPath = Resolve(request.Path, currentPath); }
        }
    }

    private async Task ExecuteOneAsync(string path, CancellationToken cancellationToken)
    {
        var file = await _reader.ReadAsync(path, cancellationToken);
        var compilation = _compiler.Compile(file.Text, path);
        if (!compilation.Success)
        {
            // Subscribers get the diagnostics before the exception is thrown.
            CompilationFailed?.Invoke(this, compilation.Diagnostics);
            throw new ScriptCompilationException(compilation.Diagnostics);
        }
        var runtime = _runtimeFactory(path, this);
        try
        {
            // Program is non-null here because Success requires it.
            await new Interpreter(runtime, _scope).RunAsync(compilation.Program, cancellationToken);
        }
        finally
        {
            (runtime as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Rooted paths are used as given; others are joined to the caller's directory, and both are
    /// normalized to full paths.
    /// </summary>
    private static string Resolve(string path, string callerPath)
        => Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(Path.GetDirectoryName(callerPath)!, path));
}

public sealed class ScriptOpenRequest(string path) : Exception
{
    public string Path { get; } = path;
}
public sealed class ScriptCompilationException(IReadOnlyList<ScriptDiagnostic> diagnostics) : Exception("スクリプトにコンパイルエラーがあります")
{
    public IReadOnlyList<ScriptDiagnostic> Diagnostics { get; } = diagnostics;
}
