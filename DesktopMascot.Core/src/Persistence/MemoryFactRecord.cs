/*
 * An immutable fact row tied to a character. The trailing optional fields default to null when
 * they are left out.
 */
namespace DesktopMascot.Core.Persistence;

public sealed record MemoryFactRecord(
    Guid Id,
    Guid CharacterId,
    string Kind,
    string Content,
    double Confidence,
    int Importance,
    bool Pinned,
    Guid? SourceMessageId = null,
    DateTimeOffset? DeletedAt = null,
    float[]? Embedding = null,
    string? EmbeddingModelId = null);
