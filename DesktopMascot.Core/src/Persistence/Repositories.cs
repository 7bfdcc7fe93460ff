namespace DesktopMascot.Core.Persistence;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Persistent conversation history.</summary>
public interface IConversationRepository
{
    /// <summary>
    /// Returns the new session record for the character.
    /// </summary>
    Task<ConversationSessionRecord> StartSessionAsync(Guid characterId, CancellationToken cancellationToken = default);
    Task EndSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Opens a turn with the user's message; the returned record's id is later passed to
    /// CompleteTurnAsync with the assistant reply.
    /// </summary>
    Task<TurnRecord> AppendTurnAsync(Guid sessionId, MessageRecord userMessage, CancellationToken cancellationToken = default);
    Task CompleteTurnAsync(Guid turnId, MessageRecord assistantMessage, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recent messages of the last <paramref name="maxTurns"/> turns.
    /// </summary>
    Task<IReadOnlyList<MessageRecord>> GetRecentMessagesAsync(Guid sessionId, int maxTurns, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the session's title and summary together.
    /// </summary>
    Task UpdateSummaryAsync(Guid sessionId, string title, string summary, CancellationToken cancellationToken = default);

    /// <summary>
    /// "Title: summary" of the character's latest <paramref name="count"/> ended, summarized
    /// sessions, newest first.
    /// </summary>
    Task<IReadOnlyList<string>> GetRecentSummariesAsync(Guid characterId, int count, CancellationToken cancellationToken = default);

    /// <summary>Soft-delete.</summary>
    Task SoftDeleteTurnAsync(Guid turnId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Soft-deletes the whole session; purged later by PurgeDeletedAsync.
    /// </summary>
    Task SoftDeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>Physical purge of deleted entries older than <paramref name="olderThan"/>.</summary>
    Task PurgeDeletedAsync(TimeSpan olderThan, CancellationToken cancellationToken = default);
}

/// <summary>Long-term memory facts.</summary>
public interface IMemoryRepository
{
    /// <summary>
    /// Returns the fact record as stored.
    /// </summary>
    Task<MemoryFactRecord> AddAsync(MemoryFactRecord fact, CancellationToken cancellationToken = default);
    /// <summary>
    /// Active facts for the character; pinned ones come from GetPinnedAsync.
    /// </summary>
    Task<IReadOnlyList<MemoryFactRecord>> GetActiveAsync(Guid characterId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MemoryFactRecord>> GetPinnedAsync(Guid characterId, CancellationToken cancellationToken = default);

    /// <summary>Refresh / expire controls.</summary>
    Task RefreshAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Refresh is the counterpart that keeps a fact in use.
    /// </summary>
    Task ExpireAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Soft-deleted facts stay stored but marked deleted.
    /// </summary>
    Task SoftDeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Marks the given facts as used.</summary>
    Task TouchAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);
}

/// <summary>Persisted script global values.</summary>
public interface IScriptGlobalRepository
{
    /// <summary>
    /// Loads all persisted script globals.
    /// </summary>
    Task<IReadOnlyList<ScriptGlobalRecord>> LoadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Persists the given set of script global values.
    /// </summary>
    Task SaveAsync(IReadOnlyList<ScriptGlobalRecord> values, CancellationToken cancellationToken = default);
}
