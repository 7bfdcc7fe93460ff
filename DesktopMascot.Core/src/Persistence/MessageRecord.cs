/*
 * An immutable message row tied to a turn. ProviderId and ModelId are optional.
 */
namespace DesktopMascot.Core.Persistence;

public sealed record MessageRecord(
    Guid Id,
    Guid TurnId,
    int Sequence,
    int Role,
    string Content,
    DateTimeOffset CreatedAt,
    string? ProviderId = null,
    string? ModelId = null);
