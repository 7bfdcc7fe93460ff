using System.IO;

namespace DesktopMascot.App.Infrastructure;

/// <summary>Where the program keeps its files: settings, secrets, database, logs and plugins.</summary>
public sealed class AppPaths(string root)
{
    public AppPaths() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopMascot"))
    {
    }

    public string Root { get; } = root;
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string SecretsFile => Path.Combine(Root, "secrets.json");
    public string DatabaseFile => Path.Combine(Root, "mascot.db");
    public string LogDirectory => Path.Combine(Root, "logs");
    public string PluginDirectory => Path.Combine(Root, "plugins");

    public void EnsureCreated()
    {
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(PluginDirectory);
    }
}
