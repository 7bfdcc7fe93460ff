/*
 * Loads the sample plugin from the plugins folder beside the test binaries, with permissions
 * granted through settings. It checks lookup by plugin and function name, and the publishing of
 * functions as plugin_<name>_<function> tools that run through ToolDispatcher. The Confirmation
 * fake records each tool that asks for approval and returns a fixed answer, which shows that only
 * delete asks.
 */
using DesktopMascot.Ai.Tools;
using DesktopMascot.App.Services;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Settings;
using DesktopMascot.Plugins.Abstractions;

namespace DesktopMascot.Tests;

public class PluginTests
{
    private sealed class Confirmation(bool answer) : IToolConfirmation
    {
        public List<string> Asked { get; } = [];

        public Task<bool> ConfirmAsync(string toolName, string argumentsJson, CancellationToken cancellationToken)
        {
            Asked.Add(toolName);
            return Task.FromResult(answer);
        }
    }

    private static PluginHost LoadSample()
    {
        // Grants are kept as one comma-separated string per plugin name. The permissions function
        // later reports "network, files" as "files,network".
        var settings = new AppSettings { Plugins = new PluginSettings { GrantedPermissions = new Dictionary<string, string> { ["sample"] = "network, files" } } };
        // The host gets the permission service's Create method as a factory rather than a finished
        // permission set.
        var host = new PluginHost(new PluginPermissionService(settings).Create);
        host.LoadFrom(Path.Combine(AppContext.BaseDirectory, "plugins"));
        return host;
    }

    [Fact]
    public async Task PluginInTheFolderIsFoundByNameWithItsGrantedPermissions()
    {
        var host = LoadSample();

        Assert.Equal("sample", Assert.Single(host.Plugins).Instance.Name);
        // Lookup returns null both for an unknown function and for an unknown plugin.
        Assert.Null(host.FindFunction("sample", "missing"));
        Assert.Null(host.FindFunction("other", "echo"));
        Assert.Equal("echo:やあ", await host.FindFunction("sample", "echo")!.Invoke("やあ", CancellationToken.None));
        Assert.Equal("files,network", await host.FindFunction("sample", "permissions")!.Invoke("", CancellationToken.None));
    }

    [Fact]
    public async Task PublishedFunctionsRunThroughTheDispatcher()
    {
        var catalog = new ToolCatalog([]);
        new PluginToolPublisher(LoadSample(), catalog).Publish();
        var refuse = new Confirmation(false);
        var accept = new Confirmation(true);

        // Only echo and delete become tools, so the permissions function found by name earlier is
        // not published. Order() keeps the check independent of publish order.
        Assert.Equal(["plugin_sample_delete", "plugin_sample_echo"], catalog.Definitions.Select(x => x.Name).Order());
        // Echo succeeds even with a refusing confirmation, because it never asks.
        var echo = await new ToolDispatcher(catalog, refuse).DispatchAsync(new ToolCall("1", "plugin_sample_echo", """{"parameter":"こんにちは"}"""));
        Assert.Equal(new ToolResult("echo:こんにちは"), echo.Result);
        var refused = await new ToolDispatcher(catalog, refuse).DispatchAsync(new ToolCall("2", "plugin_sample_delete", """{"path":"a.txt"}"""));
        // A refusal comes back as a result with a fixed message and the flag set, not as an
        // exception.
        Assert.Equal(new ToolResult("ユーザが操作を拒否しました。", true), refused.Result);
        var deleted = await new ToolDispatcher(catalog, accept).DispatchAsync(new ToolCall("3", "plugin_sample_delete", """{"path":"a.txt"}"""));
        // The delete tool returns its raw argument JSON after the prefix.
        Assert.Equal(new ToolResult("""deleted:{"path":"a.txt"}"""), deleted.Result);
        // The refusing instance was asked only for delete, and the accepting one is a separate
        // instance.
        Assert.Equal(["plugin_sample_delete"], refuse.Asked);
    }
}
