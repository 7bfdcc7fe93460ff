using System.Windows;
using Serilog;

namespace DesktopMascot.App.Infrastructure;

/// <summary>Logs exceptions that nothing else caught: on the dispatcher, in the app domain and in tasks.</summary>
public sealed class CrashHandler
{
    public void Attach(Application application)
    {
        application.DispatcherUnhandledException += (_, e) =>
        {
            Log.Error(e.Exception, "UI スレッドで未処理の例外が発生しました");
            // The mascot keeps running; the error is in the log.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Fatal(e.ExceptionObject as Exception, "未処理の例外で終了します");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "待機されなかったタスクで例外が発生しました");
            e.SetObserved();
        };
    }
}
