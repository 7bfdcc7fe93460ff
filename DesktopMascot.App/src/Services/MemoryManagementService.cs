using DesktopMascot.Data;
using DesktopMascot.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.App.Services;

/// <summary>One fact as the memory pane shows and edits it.</summary>
public sealed class MemoryItem
{
    public Guid Id { get; init; }
    public string Kind { get; set; } = "";
    public string Content { get; set; } = "";
    public int Importance { get; set; }
    public bool Pinned { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
}

/// <summary>The memory pane's list of a character's active facts, edits and deletion.</summary>
public sealed class MemoryManagementService(IDbContextFactory<MascotDbContext> contexts, FtsIndex fts, VectorIndex vectors)
{
    public async Task<IReadOnlyList<MemoryItem>> ListAsync(Guid characterId, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        var rows = await db.MemoryFacts.AsNoTracking()
            .Where(x => x.CharacterId == characterId && x.ExpiredAt == null && x.DeletedAt == null)
            .ToListAsync(cancellationToken);
        return rows.OrderBy(x => x.CreatedAt)
            .Select(x => new MemoryItem { Id = x.Id, Kind = x.Kind, Content = x.Content, Importance = x.Importance, Pinned = x.Pinned, CreatedAt = x.CreatedAt })
            .ToArray();
    }

    public async Task UpdateAsync(MemoryItem item, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        var fact = await db.MemoryFacts.SingleAsync(x => x.Id == item.Id, cancellationToken);
        var contentChanged = fact.Content != item.Content;
        (fact.Kind, fact.Content, fact.Importance, fact.Pinned) = (item.Kind, item.Content, item.Importance, item.Pinned);
        await db.SaveChangesAsync(cancellationToken);
        if (!contentChanged) return;
        await fts.IndexAsync(fact.Id, fact.Content, cancellationToken);
        try { await vectors.IndexAsync(MemoryRepository.OwnerType, fact.Id, fact.Content, cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // No embedder (no API key, network down): the edit is saved all the same.
        }
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        await new MemoryRepository(db, fts).SoftDeleteAsync(id, cancellationToken);
    }
}
