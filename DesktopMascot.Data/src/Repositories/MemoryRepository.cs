/*
 * Stores and reads a character's memory facts through one context. AddAsync saves a fact, with its
 * vector when one is given, and then indexes its text in facts_fts; the reads return only facts
 * that are neither expired nor deleted; ExpireAsync, SoftDeleteAsync and TouchAsync each stamp one
 * timestamp column with a bulk update. No method here deletes rows, so memory_facts_ad never fires
 * from this class.
 */
using System.Runtime.InteropServices;
using DesktopMascot.Core.Persistence;
using DesktopMascot.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Data.Repositories;

public sealed class MemoryRepository(MascotDbContext db, FtsIndex fts) : IMemoryRepository
{
    /// <summary>Owner type of fact vectors in embeddings, as VectorIndex searches them.</summary>
    public const string OwnerType = "memory_fact";

    /// <summary>
    /// CreatedAt is always the save time rather than a value from the record, and the record is
    /// returned as it was passed in.
    /// </summary>
    public async Task<MemoryFactRecord> AddAsync(MemoryFactRecord fact, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        db.MemoryFacts.Add(new MemoryFactEntity
        {
            Id = fact.Id,
            CharacterId = fact.CharacterId,
            Kind = fact.Kind,
            Content = fact.Content,
            Confidence = fact.Confidence,
            Importance = fact.Importance,
            Pinned = fact.Pinned,
            SourceMessageId = fact.SourceMessageId,
            CreatedAt = now,
            DeletedAt = fact.DeletedAt,
        });
        // A vector is stored only when both the vector and its model id are present. For the
        // vector [3, 4], Dimension is 2, Vector is 8 bytes and Norm is 5.
        if (fact.Embedding is { } vector && fact.EmbeddingModelId is { } modelId)
        {
            // The same layout VectorIndex.IndexAsync writes: raw float bytes and the norm.
            db.Embeddings.Add(new EmbeddingEntity
            {
                Id = Guid.NewGuid(),
                OwnerType = OwnerType,
                OwnerId = fact.Id,
                ModelId = modelId,
                Dimension = vector.Length,
                Vector = MemoryMarshal.AsBytes(vector.AsSpan()).ToArray(),
                Norm = Math.Sqrt(vector.Sum(x => x * x)),
                CreatedAt = now,
            });
        }
        // Fact and vector are saved together before the full-text row is written; FtsIndex uses
        // its own context, so if indexing fails the fact stays saved but cannot be found by text.
        await db.SaveChangesAsync(ct);
        await fts.IndexAsync(fact.Id, fact.Content, ct);
        return fact;
    }

    public async Task<IReadOnlyList<MemoryFactRecord>> GetActiveAsync(Guid characterId, CancellationToken ct = default)
        => await LoadActiveAsync(characterId, pinnedOnly: false, ct);

    public async Task<IReadOnlyList<MemoryFactRecord>> GetPinnedAsync(Guid characterId, CancellationToken ct = default)
        => await LoadActiveAsync(characterId, pinnedOnly: true, ct);

    public Task RefreshAsync(Guid id, CancellationToken ct = default) => TouchAsync([id], ct);

    /// <summary>
    /// Bulk update straight in SQL, bypassing tracking; an unknown id changes no row and raises no
    /// error.
    /// </summary>
    public Task ExpireAsync(Guid id, CancellationToken ct = default)
        => db.MemoryFacts.Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.ExpiredAt, DateTimeOffset.UtcNow), ct);

    public Task SoftDeleteAsync(Guid id, CancellationToken ct = default)
        => db.MemoryFacts.Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.DeletedAt, DateTimeOffset.UtcNow), ct);

    public Task TouchAsync(IEnumerable<Guid> ids, CancellationToken ct = default)
    {
        // Materializing the ids lets Contains become an SQL IN list; an empty list updates no
        // rows.
        var values = ids.ToArray();
        return db.MemoryFacts.Where(x => values.Contains(x.Id)).ExecuteUpdateAsync(s => s.SetProperty(x => x.LastUsedAt, DateTimeOffset.UtcNow), ct);
    }

    private async Task<IReadOnlyList<MemoryFactRecord>> LoadActiveAsync(Guid characterId, bool pinnedOnly, CancellationToken ct)
    {
        // Null checks run in SQL; the order by time runs after loading, since SQLite cannot order
        // DateTimeOffset.
        var rows = await db.MemoryFacts.AsNoTracking()
            .Where(x => x.CharacterId == characterId && x.ExpiredAt == null && x.DeletedAt == null && (!pinnedOnly || x.Pinned))
            .ToListAsync(ct);
        return rows.OrderBy(x => x.CreatedAt)
            .Select(x => new MemoryFactRecord(x.Id, x.CharacterId, x.Kind, x.Content, x.Confidence, x.Importance, x.Pinned, x.SourceMessageId, x.DeletedAt))
            .ToArray();
    }
}
