using System.Reflection;
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Plugins.Abstractions;

/// <summary>What a plugin assembly implements; it needs a public parameterless constructor.</summary>
public interface IMascotPlugin
{
    string Name { get; }
    IReadOnlyList<PluginFunction> Functions { get; }

    /// <summary>Called once after creation with the permissions the user granted this plugin.</summary>
    void Initialize(IReadOnlySet<string> grantedPermissions);
}

public sealed class PluginFunction(string name, string description, Func<string, CancellationToken, Task<string>> invoke)
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    /// <summary>Null: the function takes one plain string parameter.</summary>
    public JsonSchema? InputSchema { get; init; }
    public bool RequiresConfirmation { get; init; }
    public bool ExposeToAi { get; init; }

    public Task<string> Invoke(string parameter, CancellationToken cancellationToken) => invoke(parameter, cancellationToken);
}

public sealed record LoadedPlugin(IMascotPlugin Instance, string AssemblyPath);

public sealed class PluginHost(Func<string, IReadOnlySet<string>> permissions)
{
    private readonly List<LoadedPlugin> _plugins = [];

    public IReadOnlyList<LoadedPlugin> Plugins => _plugins;

    /// <summary>
    /// Loads every assembly in the folder and creates each IMascotPlugin type in it with the
    /// permissions granted under its name.
    /// </summary>
    public void LoadFrom(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var path in Directory.GetFiles(folder, "*.dll"))
        {
            var types = Assembly.LoadFrom(path).GetExportedTypes()
                .Where(x => x is { IsClass: true, IsAbstract: false } && typeof(IMascotPlugin).IsAssignableFrom(x));
            foreach (var type in types)
            {
                var plugin = (IMascotPlugin)Activator.CreateInstance(type)!;
                plugin.Initialize(permissions(plugin.Name));
                _plugins.Add(new LoadedPlugin(plugin, path));
            }
        }
    }

    public PluginFunction? FindFunction(string plugin, string function)
        => _plugins.Where(x => x.Instance.Name == plugin)
            .SelectMany(x => x.Instance.Functions)
            .FirstOrDefault(x => x.Name == function);
}
