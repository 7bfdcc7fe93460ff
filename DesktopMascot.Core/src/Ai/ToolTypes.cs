namespace DesktopMascot.Core.Ai;

using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Outcome of a tool invocation, fed back to the model as a tool-result message.
/// </summary>
public sealed record ToolResult(string Content, bool IsError = false);

/// <summary>
/// A tool the mascot can offer to the model during a turn.
/// </summary>
public interface IMascotTool
{
    /// <summary>Tool name sent to the provider.</summary>
    string Name { get; }

    /// <summary>Short human-readable description given to the model.</summary>
    string Description { get; }

    /// <summary>JSON schema for the parameters object.</summary>
    JsonSchema InputSchema { get; }

    /// <summary>
    /// If true, confirmation is required before running the tool.
    /// </summary>
    bool RequiresConfirmation { get; }

    /// <summary>
    /// Runs only after confirmation when RequiresConfirmation is true; the arguments are the
    /// parameters object described by InputSchema, and the result goes back to the model as a
    /// tool-result message.
    /// </summary>
    Task<ToolResult> ExecuteAsync(JsonElement arguments, CancellationToken cancellationToken);
}

/// <summary>UI-side confirmation prompt used by the conversation engine.</summary>
public interface IToolConfirmation
{
    /// <returns>true to proceed with the tool call.</returns>
    Task<bool> ConfirmAsync(string toolName, string argumentsJson, CancellationToken cancellationToken);
}
