/*
 * Lists, opens and soft-deletes stored conversations for a log screen, with each call using its
 * own short-lived database context from the factory. Listing skips deleted sessions, can match a
 * search term against titles and message text, and sorts newest first in memory. Loading returns
 * the messages of a session's non-deleted turns, ordered by turn and then by sequence, each
 * labelled with its speaker. Deleting stamps one UTC time on the session and on all of its turns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DesktopMascot.Core.Ai;
using DesktopMascot.Data;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.App.Services;

/// <summary>ログ画面の一覧・閲覧(読み取り/論理削除)。</summary>
public sealed class ConversationLogService(IDbContextFactory<MascotDbContext> contexts)
{
    /// <summary>会話一覧(新しい順)。query はタイトルまたは本文の部分一致。</summary>
    public async Task<IReadOnlyList<LogSessionItem>> ListSessionsAsync(
        string? query = null, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        // Sessions with DeletedAt set are dropped before any search filter applies.
        var q = db.Sessions.Where(x => x.DeletedAt == null);

        // タイトルに加え、各ターンのメッセージ本文にも部分一致で検索を広げる。
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Wrapping the term in % wildcards makes a contains match; for example, "cat" becomes
            // "%cat%" and matches any title or message that contains it.
            var pattern = $"%{query}%";
            q = q.Where(x =>
                (x.Title != null && EF.Functions.Like(x.Title, pattern)) ||
                db.Turns.Any(t => t.SessionId == x.Id &&
                    db.Messages.Any(m => m.TurnId == t.Id && EF.Functions.Like(m.Content, pattern))));
        }

        // SQLite cannot order DateTimeOffset, so the sessions are ordered after loading.
        return (await q.ToListAsync(cancellationToken)).OrderByDescending(x => x.StartedAt)
            .Select(x => new LogSessionItem(x.Id, x.StartedAt, x.Title ?? x.StartedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm")))
            .ToList();
    }

    /// <summary>会話を開く。有効なターンのメッセージを順に返す。</summary>
    public async Task<IReadOnlyList<LogMessageItem>> LoadMessagesAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);

        // メッセージは有効なターン(DeletedAt が null のもの)にぶら下がったものだけを出す。
        return (await (
            from message in db.Messages
            join turn in db.Turns on message.TurnId equals turn.Id
            where turn.SessionId == sessionId && turn.DeletedAt == null
            orderby turn.TurnIndex, message.Seq
            select new { message, turn }).ToListAsync(cancellationToken))
            .Select(x => new LogMessageItem(
                x.message.Role == (int)MessageRole.User ? "あなた" : "ときの",
                x.message.Content,
                x.message.CreatedAt)).ToList();
    }

    public async Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        // One timestamp is captured so that the session and its turns carry an identical
        // DeletedAt.
        var now = DateTimeOffset.UtcNow;
        // SingleAsync throws when no session has this id, so nothing is marked in that case.
        var session = await db.Sessions.SingleAsync(x => x.Id == sessionId, cancellationToken);
        session.DeletedAt = now;
        // ExecuteUpdateAsync runs at once as its own statement outside change tracking, so the
        // turns are stamped before the session change is saved below.
        await db.Turns.Where(x => x.SessionId == sessionId).ExecuteUpdateAsync(x => x.SetProperty(t => t.DeletedAt, now), cancellationToken);
        // Persists the DeletedAt set on the tracked session entity.
        await db.SaveChangesAsync(cancellationToken);
    }
}
