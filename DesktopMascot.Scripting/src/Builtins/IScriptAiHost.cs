/*
 * Declares the asynchronous AI operations a host gives scripts: an availability flag, opening
 * chat, completing or speaking a prompt, and recalling or storing memory text.
 */
namespace DesktopMascot.Scripting.Builtins;

public interface IScriptAiHost
{
    bool IsAvailable { get; }
    Task ShowChatAsync(CancellationToken cancellationToken);
    Task<string> CompleteAsync(string prompt, CancellationToken cancellationToken);
    Task SayAsync(string prompt, CancellationToken cancellationToken);
    Task<string> RecallAsync(string query, CancellationToken cancellationToken);
    Task RememberAsync(string content, CancellationToken cancellationToken);
}
