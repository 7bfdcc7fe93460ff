/*
 * Two immutable records with value equality: a session header, and one speaker's timestamped
 * message.
 */
namespace DesktopMascot.App.Services;

public sealed record LogSessionItem(Guid Id, DateTimeOffset StartedAt, string Title);

public sealed record LogMessageItem(string Speaker, string Content, DateTimeOffset CreatedAt);
