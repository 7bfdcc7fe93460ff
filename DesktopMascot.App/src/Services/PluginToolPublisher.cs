/*
 * Exposes plugin functions to the AI as tools. Publish wraps each function marked for AI use in an
 * adapter and registers it in the tool catalog. The adapter forwards description, schema and
 * confirmation flag, and turns the AI's JSON arguments into the string the plugin function takes.
 */
using System.Text;
using System.Text.Json;
using DesktopMascot.Ai.Tools;
using DesktopMascot.Core.Ai;
using DesktopMascot.Plugins.Abstractions;

namespace DesktopMascot.App.Services;

public sealed class PluginToolPublisher
{
    private readonly PluginHost _plugins;
    private readonly ToolCatalog _catalog;

    public PluginToolPublisher(PluginHost plugins, ToolCatalog catalog)
    {
        _plugins = plugins;
        _catalog = catalog;
    }

    public void Publish()
    {
        foreach (var plugin in _plugins.Plugins)
        {
            foreach (var function in plugin.Instance.Functions.Where(x => x.ExposeToAi))
                _catalog.Register(new Adapter(plugin.Instance.Name, function));
        }
    }

    private sealed class Adapter : IMascotTool
    {
        private static readonly JsonElement DefaultSchema = CreateDefault();
        private readonly string _pluginName;
        private readonly PluginFunction _function;

        public Adapter(string pluginName, PluginFunction function)
        {
            _pluginName = pluginName;
            _function = function;
        }

        public string Name => CreateToolName(_pluginName, _function.Name);
        public string Description => _function.Description;
        /// <summary>
        /// A function without its own schema gets the default one: an object with a single required
        /// string parameter.
        /// </summary>
        public JsonSchema InputSchema => new(_function.InputSchema?.Name ?? "plugin_parameter", _function.InputSchema?.Schema ?? DefaultSchema, true);
        public bool RequiresConfirmation => _function.RequiresConfirmation;

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, CancellationToken ct)
        {
            string input;
            // With the default schema, the string value of parameter is passed as is, with JSON
            // null becoming empty. Otherwise the whole argument JSON is passed as text.
            if (_function.InputSchema is null && arguments.TryGetProperty("parameter", out var parameter))
                input = parameter.GetString() ?? "";
            else
                input = arguments.GetRawText();
            var output = await _function.Invoke(input, ct);
            return new ToolResult(output, false);
        }

        private static JsonElement CreateDefault()
        {
            using var doc = JsonDocument.Parse("""{"type":"object","properties":{"parameter":{"type":"string"}},"required":["parameter"],"additionalProperties":false}""");
            // Cloned so the element outlives the disposed document.
            return doc.RootElement.Clone();
        }
    }

    internal static string CreateToolName(string pluginName, string functionName)
    {
        // Characters other than ASCII letters, digits, underscore and hyphen become underscores,
        // and the name is cut at 64. Weather and get.now give plugin_Weather_get_now.
        var name = "plugin_" + pluginName + "_" + functionName;
        var builder = new StringBuilder(Math.Min(name.Length, 64));
        foreach (var character in name)
        {
            if (builder.Length == 64) break;
            builder.Append(character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '-'
                ? character
                : '_');
        }
        return builder.ToString();
    }
}
