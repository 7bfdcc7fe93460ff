/*
 * Writes one logged conversation session to a file as Markdown or indented JSON, loading its
 * messages from the log service on each export.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace DesktopMascot.App.Services;

public sealed class ConversationExporter(ConversationLogService logs)
{
    public async Task ExportMarkdownAsync(LogSessionItem session, string path, CancellationToken cancellationToken = default)
    {
        var messages = await logs.LoadMessagesAsync(session.Id, cancellationToken);
        // Layout is a title heading, then a second-level speaker heading and the content for each
        // message, written as UTF-8 without a byte order mark.
        var builder = new StringBuilder($"# {session.Title}\n\n");
        foreach (var message in messages) builder.AppendLine($"## {message.Speaker}\n\n{message.Content}\n");
        await File.WriteAllTextAsync(path, builder.ToString(), new UTF8Encoding(false), cancellationToken);
    }

    public async Task ExportJsonAsync(LogSessionItem session, string path, CancellationToken cancellationToken = default)
    {
        var messages = await logs.LoadMessagesAsync(session.Id, cancellationToken);
        // Web defaults give camelCase names such as id, title, startedAt and messages; File.Create
        // overwrites any existing file.
        var document = new { session.Id, session.Title, session.StartedAt, Messages = messages };
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, document, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }, cancellationToken);
    }
}
