using Microsoft.Win32;

namespace DesktopMascot.App.Infrastructure;

/// <summary>Start with Windows and the .mct file type, for the current user only.</summary>
public sealed class FileTypeRegistrar
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "DesktopMascot";
    private const string ProgId = "DesktopMascot.mct";

    public void Apply(bool startWithWindows, bool registerMct)
    {
        var exe = Environment.ProcessPath!;
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (startWithWindows) run.SetValue(AppName, $"\"{exe}\"");
            else run.DeleteValue(AppName, false);
        }
        if (registerMct)
        {
            using (var extension = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.mct")) extension.SetValue("", ProgId);
            using var command = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}\shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        else
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.mct", false);
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{ProgId}", false);
        }
    }
}
