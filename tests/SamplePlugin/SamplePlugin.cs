/*
 * Offers three plugin functions. echo returns its parameter prefixed with "echo:", and permissions
 * returns the granted permissions sorted and comma-joined. delete only returns "deleted:" plus its
 * parameter, but it is marked for confirmation and carries a JSON schema requiring a string path.
 */
using System.Text.Json;
using DesktopMascot.Core.Ai;
using DesktopMascot.Plugins.Abstractions;

namespace SamplePlugin;

/// <summary>A plugin as an author would write one, for the plugin tests.</summary>
public sealed class SamplePlugin : IMascotPlugin
{
    /// <summary>
    /// Empty until Initialize replaces it with the host's set.
    /// </summary>
    private IReadOnlySet<string> _granted = new HashSet<string>();

    public string Name => "sample";

    public IReadOnlyList<PluginFunction> Functions =>
    [
        new("echo", "Echoes its parameter", (parameter, _) => Task.FromResult("echo:" + parameter)) { ExposeToAi = true },
        new("permissions", "Lists the granted permissions", (_, _) => Task.FromResult(string.Join(",", _granted.Order()))),
        new("delete", "Deletes a path", (parameter, _) => Task.FromResult("deleted:" + parameter))
        {
            ExposeToAi = true,
            RequiresConfirmation = true,
            InputSchema = new JsonSchema("delete_input", JsonDocument.Parse("""{"type":"object","properties":{"path":{"type":"string"}},"required":["path"]}""").RootElement),
        },
    ];

    public void Initialize(IReadOnlySet<string> grantedPermissions) => _granted = grantedPermissions;
}
