namespace DesktopMascot.Data.Entities;

public sealed class CharacterEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Persona { get; set; } = "";
    public string AssetDir { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class SessionEntity
{
    public Guid Id { get; set; }
    public Guid CharacterId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public string? Title { get; set; }
    public string? Summary { get; set; }
    public int SummaryState { get; set; }
}

public sealed class TurnEntity
{
    public Guid Id { get; set; }
    public Guid SessionId { get; set; }
    public int TurnIndex { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}

public sealed class MessageEntity
{
    public Guid Id { get; set; }
    public Guid TurnId { get; set; }
    public int Seq { get; set; }
    public int Role { get; set; }
    public string Content { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string? ProviderId { get; set; }
    public string? ModelId { get; set; }
}

public sealed class ToolCallEntity
{
    public Guid Id { get; set; }
    public Guid MessageId { get; set; }
    public string Name { get; set; } = "";
    public string ArgumentsJson { get; set; } = "";
}

public sealed class AttachmentEntity
{
    public Guid Id { get; set; }
    public Guid MessageId { get; set; }
    public string Path { get; set; } = "";
}

/// <summary>
/// The fields of MemoryFactRecord; the vector lives in embeddings.
/// </summary>
public sealed class MemoryFactEntity
{
    public Guid Id { get; set; }
    public Guid CharacterId { get; set; }
    public string Kind { get; set; } = "";
    public string Content { get; set; } = "";
    public double Confidence { get; set; }
    public int Importance { get; set; }
    public bool Pinned { get; set; }
    public Guid? SourceMessageId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ExpiredAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}

public sealed class EmbeddingEntity
{
    public Guid Id { get; set; }
    public string OwnerType { get; set; } = "";
    public Guid OwnerId { get; set; }
    public string ModelId { get; set; } = "";
    public int Dimension { get; set; }
    public byte[] Vector { get; set; } = [];
    public double Norm { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class ScriptGlobalEntity
{
    public string Name { get; set; } = "";
    public int ValueType { get; set; }
    public string ValueText { get; set; } = "";
}

public sealed class WindowStateEntity
{
    public string ObjectName { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public bool IsVisible { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class UsageRecordEntity
{
    public Guid Id { get; set; }
    public DateOnly Date { get; set; }
    public string ProviderId { get; set; } = "";
    public string ModelId { get; set; } = "";
    public int RequestCount { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheWriteTokens { get; set; }
    public double EstimatedCostUsd { get; set; }
}
