/*
 * Reruns a script through the host whenever its file changes or is renamed, collapsing bursts of
 * events into one run with a 250 ms one-shot timer. Calling Watch again replaces any earlier
 * watcher, and reload errors other than cancellation are reported through ReloadFailed.
 */
namespace DesktopMascot.Scripting.Hosting;

public sealed class ScriptWatcher(ScriptHost host) : IDisposable
{
    private readonly ScriptHost _host = host;
    private FileSystemWatcher? _watcher;
    private System.Threading.Timer? _debounce;
    private string? _path;
    public event EventHandler<Exception>? ReloadFailed;
    public void Watch(string path)
    {
        DisposeWatcher();
        _path = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(_path)!;
        // The filter is the file's own name, so events for other files in the directory are not
        // raised.
        _watcher = new(directory, Path.GetFileName(_path))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += OnChanged;
        _watcher.Renamed += OnChanged;
    }
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // Replacing the pending timer restarts the delay, so only the last event in a burst more
        // than 250 ms from its neighbors triggers a run.
        _debounce?.Dispose();
        _debounce = new(async _ =>
        {
            // A vanished file is skipped; a run cancelled by a newer RunAsync is swallowed rather
            // than reported.
            try { if (_path is not null && File.Exists(_path)) await _host.RunAsync(_path); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ReloadFailed?.Invoke(this, ex); }
        }, null, 250, Timeout.Infinite);
    }
    private void DisposeWatcher()
    {
        if (_watcher is not null) { _watcher.EnableRaisingEvents = false; _watcher.Changed -= OnChanged; _watcher.Renamed -= OnChanged; _watcher.Dispose(); _watcher = null; }
        _debounce?.Dispose(); _debounce = null;
    }
    public void Dispose() { DisposeWatcher(); GC.SuppressFinalize(this); }
}
