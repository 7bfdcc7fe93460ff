using DesktopMascot.Core.Settings;

namespace DesktopMascot.App.Services;

/// <summary>Hands each plugin the permissions granted to it in the settings.</summary>
public sealed class PluginPermissionService(AppSettings settings)
{
    public IReadOnlySet<string> Create(string pluginName)
        => settings.Plugins.GrantedPermissions.TryGetValue(pluginName, out var granted)
            ? granted.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>();
}
