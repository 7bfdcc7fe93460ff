using System.IO;
using System.Windows;
using DesktopMascot.App.Infrastructure;
using DesktopMascot.App.Services;
using DesktopMascot.App.ViewModels;
using DesktopMascot.App.Views;
using DesktopMascot.Data;
using DesktopMascot.Data.Repositories;
using DesktopMascot.Plugins.Abstractions;
using DesktopMascot.Scripting.Hosting;
using DesktopMascot.Scripting.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace DesktopMascot.App;

/// <summary>
/// The program's start and end. Windows only hide when closed, so the program ends through the
/// tray menu or a script's exit().
/// </summary>
public partial class App : Application
{
    private IHost? _host;
    private TrayIconHost? _tray;
    private ScriptWatcher? _watcher;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var paths = new AppPaths();
        paths.EnsureCreated();
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(paths.LogDirectory, "mascot-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();
        try
        {
            var store = new SettingsStore(paths.SettingsFile);
            var firstRun = !store.Exists;
            var settings = (await store.LoadAsync()).Normalize();
            if (firstRun)
            {
                var wizard = new FirstRunWizard();
                wizard.ShowDialog();
                if (wizard.OpenAiApiKey.Length > 0) new SecretStore(paths.SecretsFile).Set("openai", wizard.OpenAiApiKey);
                settings = settings with { Character = settings.Character with { RegisterMctFileType = wizard.RegisterMctFileType } };
                new FileTypeRegistrar().Apply(settings.Character.StartWithWindows, settings.Character.RegisterMctFileType);
            }
            await store.SaveAsync(settings);

            _host = global::DesktopMascot.App.Startup.BuildHost(e.Args, paths, store, settings);
            var services = _host.Services;
            services.GetRequiredService<CrashHandler>().Attach(this);
            await using (var scope = services.CreateAsyncScope())
            {
                await scope.ServiceProvider.GetRequiredService<DbInitializer>().InitializeAsync();
                await scope.ServiceProvider.GetRequiredService<ScriptScope>().LoadAsync();
                await scope.ServiceProvider.GetRequiredService<VectorIndex>().InitializeAsync();
                await scope.ServiceProvider.GetRequiredService<RetentionService>().RunAsync();
                scope.ServiceProvider.GetRequiredService<PluginHost>().LoadFrom(paths.PluginDirectory);
                scope.ServiceProvider.GetRequiredService<PluginToolPublisher>().Publish();
            }
            await _host.StartAsync();

            var mascot = services.GetRequiredService<MascotWindow>();
            mascot.Show();
            var balloon = services.GetRequiredService<BalloonWindow>();
            balloon.Opacity = settings.Appearance.BalloonOpacity;
            balloon.Attach(mascot);
            _tray = services.GetRequiredService<TrayIconHost>();
            _tray.Show();
            if (services.GetRequiredService<AppLaunchOptions>().ScriptPath is { } script) await RunScriptAsync(services.GetRequiredService<ScriptHost>(), script);
        }
        catch (Exception exception)
        {
            Log.Fatal(exception, "起動に失敗しました");
            MessageBox.Show("起動に失敗しました。\n" + exception.Message, "ときの", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>Runs the launch script and reruns it whenever the file changes.</summary>
    private async Task RunScriptAsync(ScriptHost scripts, string path)
    {
        scripts.CompilationFailed += (_, diagnostics) => Dispatcher.Invoke(() => MessageBox.Show(
            string.Join("\n", diagnostics.Select(x => $"{Path.GetFileName(x.FilePath)}({x.Line},{x.Column}) {x.Code}: {x.Message}")),
            "スクリプトのエラー", MessageBoxButton.OK, MessageBoxImage.Warning));
        _watcher = new ScriptWatcher(scripts);
        _watcher.ReloadFailed += (_, exception) => ShowScriptError(exception);
        _watcher.Watch(path);
        try { await scripts.RunAsync(path); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { ShowScriptError(exception); }
    }

    private void ShowScriptError(Exception exception)
    {
        Log.Warning(exception, "スクリプトの実行に失敗しました");
        // Compile errors were already shown through CompilationFailed.
        if (exception is ScriptCompilationException) return;
        var line = exception is ScriptExecutionException failed ? $"{failed.Position.Line} 行目: " : "";
        Dispatcher.Invoke(() => MessageBox.Show(line + exception.Message, "スクリプトのエラー", MessageBoxButton.OK, MessageBoxImage.Warning));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _watcher?.Dispose();
        _tray?.Dispose();
        if (_host is { } host)
        {
            // Off the UI thread, so the awaited work cannot wait for the dispatcher that is blocked here.
            Task.Run(async () =>
            {
                await host.Services.GetRequiredService<ChatViewModel>().EndSessionAsync();
                try { await host.Services.GetRequiredService<ScriptScope>().SaveAsync(); }
                catch (Exception exception) { Log.Warning(exception, "スクリプト変数の保存に失敗しました"); }
                await host.StopAsync();
            }).GetAwaiter().GetResult();
            host.Dispose();
        }
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
