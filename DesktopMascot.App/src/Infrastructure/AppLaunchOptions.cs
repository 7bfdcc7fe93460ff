namespace DesktopMascot.App.Infrastructure;

/// <summary>
/// Command line: --no-transparency, --show-in-taskbar, and the path of a .mct script to run.
/// </summary>
public sealed record AppLaunchOptions(bool NoTransparency, bool ShowInTaskbar, string? ScriptPath)
{
    public static AppLaunchOptions Parse(IReadOnlyList<string> args) => new(
        args.Contains("--no-transparency", StringComparer.OrdinalIgnoreCase),
        args.Contains("--show-in-taskbar", StringComparer.OrdinalIgnoreCase),
        args.FirstOrDefault(x => x.EndsWith(".mct", StringComparison.OrdinalIgnoreCase)));
}
