namespace DesktopMascot.Core.Persistence;

public sealed record ConversationSessionRecord(
    Guid Id,
    Guid CharacterId,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt = null,
    DateTimeOffset? DeletedAt = null);
