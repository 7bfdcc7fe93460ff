using System.Text.Json;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;

namespace DesktopMascot.Ai.Tools;

/// <summary>The tool the system prompt tells the model to use for the mascot's face.</summary>
public sealed class SetExpressionTool(CharacterState state) : IMascotTool
{
    private static readonly string[] Names = [.. Enum.GetNames<Expression>().Select(x => x.ToLowerInvariant())];

    public string Name => "set_expression";
    public string Description => "マスコットの表情を変えます。";
    public JsonSchema InputSchema { get; } = new("set_expression", JsonSerializer.SerializeToElement(new
    {
        type = "object",
        properties = new { expression = new { type = "string", @enum = Names } },
        required = new[] { "expression" },
        additionalProperties = false,
    }));
    public bool RequiresConfirmation => false;

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        var name = arguments.GetProperty("expression").GetString() ?? "";
        if (!Names.Contains(name.ToLowerInvariant()))
            return Task.FromResult(new ToolResult("不明な表情です: " + name, true));
        state.SetExpression(Enum.Parse<Expression>(name, true), ChangeSource.Ai);
        return Task.FromResult(new ToolResult("表情を " + name + " にしました。"));
    }
}
