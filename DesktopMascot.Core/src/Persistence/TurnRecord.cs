/*
 * An immutable turn row within a session. DeletedAt defaults to null when it is left out.
 */
namespace DesktopMascot.Core.Persistence;

public sealed record TurnRecord(
    Guid Id,
    Guid SessionId,
    int Index,
    DateTimeOffset CreatedAt,
    DateTimeOffset? DeletedAt = null);
