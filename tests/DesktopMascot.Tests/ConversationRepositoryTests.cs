/*
 * Tests ConversationRepository on a fresh SQLite test database per case. It covers turn order
 * under soft delete, storing a summary along with the end and delete stamps, choosing recent
 * summaries, purging by age, and the turn-id check when a turn is completed. A turn is written in
 * two steps: AppendTurnAsync with the user message, then CompleteTurnAsync with the reply, both
 * carrying the same turn id. ChatTests also uses the static helpers to seed turns, so changing
 * their signatures affects that class too.
 */
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;
using DesktopMascot.Core.Persistence;
using DesktopMascot.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Tests;

public class ConversationRepositoryTests
{
    /// <summary>
    /// Creates a row with a fresh id, the role stored as its int value and the current UTC time.
    /// The sequence is the caller's position within the turn.
    /// </summary>
    internal static MessageRecord Message(Guid turnId, int sequence, MessageRole role, string content)
        => new(Guid.NewGuid(), turnId, sequence, (int)role, content, DateTimeOffset.UtcNow);

    /// <summary>
    /// Appends the user message at sequence 0, then completes the turn with the reply at sequence
    /// 1, both under one new turn id. It returns the record produced by the append step.
    /// </summary>
    internal static async Task<TurnRecord> AddTurnAsync(IConversationRepository repository, Guid sessionId, string user, string reply)
    {
        var turnId = Guid.NewGuid();
        var turn = await repository.AppendTurnAsync(sessionId, Message(turnId, 0, MessageRole.User, user));
        await repository.CompleteTurnAsync(turnId, Message(turnId, 1, MessageRole.Assistant, reply));
        return turn;
    }

    [Fact]
    public async Task RecentMessagesComeBackInOrderForTheLastLiveTurns()
    {
        using var database = await TestDatabase.CreateAsync();
        await using var db = database.CreateDbContext();
        var repository = new ConversationRepository(db);
        var session = await repository.StartSessionAsync(BuiltInCharacters.TokinoId);
        await AddTurnAsync(repository, session.Id, "一", "いち");
        var second = await AddTurnAsync(repository, session.Id, "二", "に");
        await AddTurnAsync(repository, session.Id, "三", "さん");
        await AddTurnAsync(repository, session.Id, "四", "よん");

        // The turn indexes are zero-based in creation order, since the second turn added has index
        // 1.
        await repository.SoftDeleteTurnAsync(second.Id);
        // The limit counts turns, not messages: with 3 live turns, all six messages come back
        // oldest first, and the soft-deleted second turn is skipped.
        var messages = await repository.GetRecentMessagesAsync(session.Id, 3);

        Assert.Equal(["一", "いち", "三", "さん", "四", "よん"], messages.Select(x => x.Content));
        Assert.Equal(1, second.Index);
        // User rows store 1 and replies 2, alternating through each turn.
        Assert.Equal([1, 2, 1, 2, 1, 2], messages.Select(x => x.Role));
    }

    [Fact]
    public async Task SummaryEndAndSoftDeleteAreStored()
    {
        using var database = await TestDatabase.CreateAsync();
        await using var db = database.CreateDbContext();
        var repository = new ConversationRepository(db);
        var session = await repository.StartSessionAsync(BuiltInCharacters.TokinoId);
        await AddTurnAsync(repository, session.Id, "こんにちは", "やあ");

        await repository.UpdateSummaryAsync(session.Id, "挨拶", "挨拶をした");
        await repository.EndSessionAsync(session.Id);
        await repository.SoftDeleteSessionAsync(session.Id);

        var stored = await db.Sessions.AsNoTracking().SingleAsync();
        Assert.Equal(("挨拶", "挨拶をした", 2), (stored.Title, stored.Summary, stored.SummaryState));
        Assert.NotNull(stored.EndedAt);
        Assert.NotNull(stored.DeletedAt);
        // After soft delete, the session yields no recent messages even though its rows are still
        // stored with DeletedAt set.
        Assert.Empty(await repository.GetRecentMessagesAsync(session.Id, 10));
    }

    [Fact]
    public async Task RecentSummariesAreTheLatestEndedOnesNewestFirst()
    {
        using var database = await TestDatabase.CreateAsync();
        await using var db = database.CreateDbContext();
        var repository = new ConversationRepository(db);
        // Six sessions are made in order: four summarised and ended, one summarised but left open,
        // and one ended without a summary.
        foreach (var (title, end) in new[] { ("一", true), ("二", true), ("三", true), ("四", true), ("続く", false), ("未要約", true) })
        {
            var session = await repository.StartSessionAsync(BuiltInCharacters.TokinoId);
            if (title != "未要約") await repository.UpdateSummaryAsync(session.Id, title, title + "の話");
            if (end) await repository.EndSessionAsync(session.Id);
        }

        // With limit 3, only the newest ended and summarised sessions come back, newest first, as
        // "title: summary". The open and unsummarised sessions are skipped, which leaves 一 out.
        Assert.Equal(["四: 四の話", "三: 三の話", "二: 二の話"], await repository.GetRecentSummariesAsync(BuiltInCharacters.TokinoId, 3));
    }

    [Fact]
    public async Task PurgeRemovesOnlyWhatWasDeletedLongEnoughAgo()
    {
        using var database = await TestDatabase.CreateAsync();
        await using var db = database.CreateDbContext();
        var repository = new ConversationRepository(db);
        var kept = await repository.StartSessionAsync(BuiltInCharacters.TokinoId);
        await AddTurnAsync(repository, kept.Id, "残る", "はい");
        var deleted = await repository.StartSessionAsync(BuiltInCharacters.TokinoId);
        await AddTurnAsync(repository, deleted.Id, "消える", "はい");
        await repository.SoftDeleteSessionAsync(deleted.Id);

        // With a one-hour threshold, the session deleted moments ago is too recent, so both
        // sessions remain.
        await repository.PurgeDeletedAsync(TimeSpan.FromHours(1));
        Assert.Equal(2, await db.Sessions.CountAsync());

        // With a zero threshold, the deleted session and its messages are removed, leaving only
        // the kept session and its two rows.
        await repository.PurgeDeletedAsync(TimeSpan.Zero);
        Assert.Equal(kept.Id, (await db.Sessions.SingleAsync()).Id);
        Assert.Equal(["残る", "はい"], await db.Messages.OrderBy(x => x.Seq).Select(x => x.Content).ToListAsync());
    }

    [Fact]
    public async Task CompletingATurnWithAnotherTurnsMessageFails()
    {
        using var database = await TestDatabase.CreateAsync();
        await using var db = database.CreateDbContext();
        var repository = new ConversationRepository(db);

        // The turn id and the message's turn id are two separate new GUIDs, so CompleteTurnAsync
        // must reject the call with ArgumentException.
        var error = await Assert.ThrowsAsync<ArgumentException>(() =>
            repository.CompleteTurnAsync(Guid.NewGuid(), Message(Guid.NewGuid(), 1, MessageRole.Assistant, "x")));

        // StartsWith leaves room for the parameter-name suffix that ArgumentException appends when
        // one is given.
        Assert.StartsWith("ターンIDが一致しません。", error.Message);
    }
}
