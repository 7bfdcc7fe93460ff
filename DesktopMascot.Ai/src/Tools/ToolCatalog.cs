/*
 * Holds tools under exact, case-sensitive names that must match 1–64 letters, digits, hyphens or
 * underscores, checked both at construction and at Register. The dispatcher looks tools up through
 * TryGet, and Definitions exposes them to the model.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Ai.Tools;

public sealed class ToolCatalog
{
    private static readonly Regex ValidName = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    private readonly ConcurrentDictionary<string, IMascotTool> _tools;

    public ToolCatalog(IEnumerable<IMascotTool> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        var values = tools.ToArray();
        foreach (var tool in values) ValidateName(tool.Name);
        // ToDictionary throws on duplicate names in the initial set, whereas Register reports a
        // duplicate with InvalidOperationException; the concurrent dictionary lets Register run
        // alongside reads.
        _tools = new(values.ToDictionary(x => x.Name, StringComparer.Ordinal), StringComparer.Ordinal);
    }

    /// <summary>
    /// A new list is built on every read, so tools registered later appear in the next request.
    /// </summary>
    public IReadOnlyList<ToolDefinition> Definitions =>
        [.. _tools.Values.Select(x => new ToolDefinition(x.Name, x.Description, x.InputSchema))];

    public bool TryGet(string name, out IMascotTool tool) => _tools.TryGetValue(name, out tool!);
    public void Register(IMascotTool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        ValidateName(tool.Name);
        if (!_tools.TryAdd(tool.Name, tool)) throw new InvalidOperationException($"ツール '{tool.Name}' は既に登録されています");
    }

    private static void ValidateName(string name)
    {
        if (!ValidName.IsMatch(name))
            throw new ArgumentException("ツール名は1～64文字の英数字、ハイフン、アンダースコアだけを使用できます。", nameof(name));
    }
}
