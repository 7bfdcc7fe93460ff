/*
 * Stores chat sessions, their numbered turns and the messages in each turn through the EF Core
 * context. Each write method commits its changes before returning. A session is opened with
 * StartSessionAsync. AppendTurnAsync creates a turn from the first message's TurnId, and
 * CompleteTurnAsync adds later messages to that turn. Deletion has two stages: the soft-delete
 * methods stamp DeletedAt and both read methods skip stamped rows, then PurgeDeletedAsync removes
 * rows stamped before a cutoff, messages first.
 */
using DesktopMascot.Core.Persistence;
using DesktopMascot.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Data.Repositories;

public sealed class ConversationRepository : IConversationRepository
{
    private readonly MascotDbContext _db;
    public ConversationRepository(MascotDbContext db) => _db = db;

    public async Task<ConversationSessionRecord> StartSessionAsync(Guid characterId, CancellationToken ct = default)
    {
        var entity = new SessionEntity
        {
            Id = Guid.NewGuid(),
            CharacterId = characterId,
            StartedAt = DateTimeOffset.UtcNow,
        };
        _db.Sessions.Add(entity);
        // The session is saved at once, so the returned record describes a stored session with no
        // end or delete time yet.
        await _db.SaveChangesAsync(ct);
        return Map(entity);
    }

    public async Task EndSessionAsync(Guid id, CancellationToken ct = default)
    {
        // SingleAsync throws when no session has this id, so ending an unknown session fails
        // instead of doing nothing.
        var entity = await _db.Sessions.SingleAsync(x => x.Id == id, ct);
        entity.EndedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<TurnRecord> AppendTurnAsync(Guid sessionId, MessageRecord message, CancellationToken ct = default)
    {
        // The cast to int? makes MaxAsync return null for a session with no turns, which becomes
        // index 0 instead of an exception. With indices 0, 1 and 2 present, the new turn gets 3.
        // Soft-deleted turns are counted too, so an index is not handed out twice.
        var index = await _db.Turns
            .Where(x => x.SessionId == sessionId)
            .Select(x => (int?)x.TurnIndex)
            .MaxAsync(ct) is int max ? max + 1 : 0;

        // The turn takes its Id from the message, which ties the first message to this turn. The
        // turn and the message are stored by the same SaveChangesAsync.
        var turn = new TurnEntity
        {
            Id = message.TurnId,
            SessionId = sessionId,
            TurnIndex = index,
            CreatedAt = DateTimeOffset.UtcNow,
        };

        _db.Turns.Add(turn);
        _db.Messages.Add(Map(message));
        await _db.SaveChangesAsync(ct);

        return new TurnRecord(turn.Id, sessionId, index, turn.CreatedAt, null);
    }

    public async Task CompleteTurnAsync(Guid turnId, MessageRecord message, CancellationToken ct = default)
    {
        // Later messages of a turn come through here. The guard stops a message from being filed
        // under a different turn than the one the caller named.
        if (message.TurnId != turnId)
        {
            throw new ArgumentException("ターンIDが一致しません。", nameof(message));
        }

        _db.Messages.Add(Map(message));
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<MessageRecord>> GetRecentMessagesAsync(Guid sessionId, int maxTurns, CancellationToken ct = default)
    {
        // Picks the newest maxTurns turns that are not soft-deleted. For example, with turns 0 to
        // 9 and maxTurns 3, it keeps 9, 8 and 7.
        var turnIds = await _db.Turns
            .Where(x => x.SessionId == sessionId && x.DeletedAt == null)
            .OrderByDescending(x => x.TurnIndex)
            .Take(maxTurns)
            .Select(x => x.Id)
            .ToListAsync(ct);

        // Messages come back oldest first, ordered by turn index and then by Seq within a turn. In
        // the example above, that yields turn 7's messages, then turn 8's, then turn 9's.
        return await _db.Messages
            .Join(_db.Turns,
                message => message.TurnId,
                turn => turn.Id,
                (message, turn) => new { message, turn })
            .Where(x => turnIds.Contains(x.turn.Id))
            .OrderBy(x => x.turn.TurnIndex)
            .ThenBy(x => x.message.Seq)
            .Select(x => new MessageRecord(
                x.message.Id,
                x.message.TurnId,
                x.message.Seq,
                x.message.Role,
                x.message.Content,
                x.message.CreatedAt,
                x.message.ProviderId,
                x.message.ModelId))
            .ToListAsync(ct);
    }

    public async Task UpdateSummaryAsync(Guid sessionId, string title, string summary, CancellationToken ct = default)
    {
        var session = await _db.Sessions.SingleAsync(x => x.Id == sessionId, ct);
        session.Title = title;
        session.Summary = summary;
        session.SummaryState = 2;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Only ended, undeleted sessions that have a summary count. Each is returned as "Title:
    /// Summary", newest end time first, with at most count entries.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetRecentSummariesAsync(Guid characterId, int count, CancellationToken ct = default)
    {
        // SQLite cannot order DateTimeOffset, so the sessions are ordered after loading.
        return (await _db.Sessions
            .Where(x => x.CharacterId == characterId && x.EndedAt != null && x.DeletedAt == null && x.Summary != null)
            .ToListAsync(ct))
            .OrderByDescending(x => x.EndedAt)
            .Take(count)
            .Select(x => $"{x.Title}: {x.Summary}")
            .ToList();
    }

    public async Task SoftDeleteTurnAsync(Guid id, CancellationToken ct = default)
    {
        var turn = await _db.Turns.SingleAsync(x => x.Id == id, ct);
        turn.DeletedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SoftDeleteSessionAsync(Guid id, CancellationToken ct = default)
    {
        // The session and all its turns share one timestamp, so a later purge with the same cutoff
        // treats them alike. Turns that were already soft-deleted get their stamp reset to this
        // time.
        var now = DateTimeOffset.UtcNow;
        var session = await _db.Sessions.SingleAsync(x => x.Id == id, ct);
        session.DeletedAt = now;
        await _db.SaveChangesAsync(ct);
        // ExecuteUpdateAsync writes straight to the database as its own statement after the
        // session save, without loading the turns.
        await _db.Turns.Where(x => x.SessionId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.DeletedAt, now), ct);
    }

    public async Task PurgeDeletedAsync(TimeSpan age, CancellationToken ct = default)
    {
        var cutoff = DateTimeOffset.UtcNow - age;
        // As in GetRecentSummariesAsync, the DeletedAt comparison runs in memory after loading.
        // With an age of 30 days, a row stamped 31 days ago is purged and one stamped 29 days ago
        // is kept.
        var sessionIds = (await _db.Sessions
            .Where(x => x.DeletedAt != null)
            .ToListAsync(ct))
            .Where(x => x.DeletedAt < cutoff)
            .Select(x => x.Id)
            .ToArray();
        var turnIds = (await _db.Turns
            .Where(x => x.DeletedAt != null)
            .ToListAsync(ct))
            .Where(x => x.DeletedAt < cutoff)
            .Select(x => x.Id)
            .ToArray();

        // Messages are deleted before the turns they belong to, and turns before sessions. Turns
        // and sessions are each chosen by their own DeletedAt stamp.
        await _db.Messages.Where(x => turnIds.Contains(x.TurnId))
            .ExecuteDeleteAsync(ct);
        await _db.Turns.Where(x => turnIds.Contains(x.Id))
            .ExecuteDeleteAsync(ct);
        await _db.Sessions.Where(x => sessionIds.Contains(x.Id))
            .ExecuteDeleteAsync(ct);
    }

    private static ConversationSessionRecord Map(SessionEntity e) =>
        new(e.Id, e.CharacterId, e.StartedAt, e.EndedAt, e.DeletedAt);

    /// <summary>
    /// The record's Sequence is stored in the entity's Seq, which GetRecentMessagesAsync reads back
    /// into the record.
    /// </summary>
    private static MessageEntity Map(MessageRecord m) => new()
    {
        Id = m.Id,
        TurnId = m.TurnId,
        Seq = m.Sequence,
        Role = m.Role,
        Content = m.Content,
        CreatedAt = m.CreatedAt,
        ProviderId = m.ProviderId,
        ModelId = m.ModelId,
    };
}
