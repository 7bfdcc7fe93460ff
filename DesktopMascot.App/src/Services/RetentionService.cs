using DesktopMascot.Core.Settings;
using DesktopMascot.Data;
using DesktopMascot.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.App.Services;

public sealed class RetentionService
{
    private readonly IDbContextFactory<MascotDbContext> _contexts;
    private readonly AppSettings _settings;

    public RetentionService(IDbContextFactory<MascotDbContext> contexts, AppSettings settings)
    {
        _contexts = contexts;
        _settings = settings;
    }

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _contexts.CreateDbContextAsync(cancellationToken);
        var rawCutoff = DateTimeOffset.UtcNow.AddDays(-Math.Max(0, _settings.Privacy.RawResponseRetentionDays));
        // Loads every message into memory. With StoreRawResponses off, every message's content is
        // blanked; otherwise only messages older than the cutoff are. A negative day count is
        // treated as 0.
        var rawMessages = (await db.Messages.ToListAsync(cancellationToken)).Where(x => !_settings.Privacy.StoreRawResponses || x.CreatedAt < rawCutoff).ToList();
        foreach (var message in rawMessages) message.Content = "";
        // Saved before the deletes below: their cascades remove messages, and saving a blanked
        // message that is gone would fail.
        await db.SaveChangesAsync(cancellationToken);

        var trashCutoff = DateTimeOffset.UtcNow.AddDays(-Math.Max(0, _settings.Privacy.TrashRetentionDays));
        // A null DeletedAt never satisfies <=, so only trashed rows older than the cutoff are
        // deleted. Filtering happens client-side after loading every row.
        // With AutoDeleteLogsAfterDays above 0, sessions started longer ago than that go too.
        var logCutoff = DateTimeOffset.UtcNow.AddDays(-_settings.Privacy.AutoDeleteLogsAfterDays);
        var sessionIds = (await db.Sessions.ToListAsync(cancellationToken)).Where(x => x.DeletedAt <= trashCutoff || (_settings.Privacy.AutoDeleteLogsAfterDays > 0 && x.StartedAt < logCutoff)).Select(x => x.Id).ToArray();
        // ExecuteDeleteAsync runs immediately in the database and bypasses the change tracker and
        // the SaveChangesAsync below.
        if (sessionIds.Length > 0) await db.Sessions.Where(x => sessionIds.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
        var turnIds = (await db.Turns.ToListAsync(cancellationToken)).Where(x => x.DeletedAt <= trashCutoff).Select(x => x.Id).ToArray();
        if (turnIds.Length > 0) await db.Turns.Where(x => turnIds.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
        var factIds = (await db.MemoryFacts.ToListAsync(cancellationToken)).Where(x => x.DeletedAt <= trashCutoff).Select(x => x.Id).ToArray();
        if (factIds.Length > 0) await db.MemoryFacts.Where(x => factIds.Contains(x.Id)).ExecuteDeleteAsync(cancellationToken);
    }
}
