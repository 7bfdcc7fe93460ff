/*
 * Stores text embeddings per owner and embedder model, and ranks them against a query by cosine
 * similarity computed in memory. IndexAsync embeds text and upserts one row keyed by owner type,
 * owner id and model id, saving the floats as raw bytes with their norm. SearchAsync embeds the
 * query, loads every row for that owner type and model, scores each with Cosine and keeps the
 * best. InitializeAsync only sets SqliteVecAvailable from whether loading the vec0 extension
 * succeeds.
 */
using System.Runtime.InteropServices;
using System.Numerics;
using Microsoft.EntityFrameworkCore;
using DesktopMascot.Core.Ai;
using DesktopMascot.Data.Entities;

namespace DesktopMascot.Data.Repositories;

public sealed class VectorIndex(IDbContextFactory<MascotDbContext> contexts, IEmbedder embedder)
{
    public bool SqliteVecAvailable { get; private set; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        // Any exception while loading counts as unavailable and is not rethrown.
        try { await db.Database.ExecuteSqlRawAsync("SELECT load_extension('vec0')", cancellationToken); SqliteVecAvailable = true; }
        catch { SqliteVecAvailable = false; }
    }

    public async Task IndexAsync(string ownerType, Guid ownerId, string text, CancellationToken cancellationToken = default)
    {
        var embedding = await embedder.EmbedAsync(text, cancellationToken);
        // The norm is stored so search need not recompute it for each row; for [3, 4] it is 5.
        var norm = Math.Sqrt(embedding.Vector.Sum(x => x * x));
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        // SingleOrDefaultAsync throws if more than one row matches this owner and model.
        var existing = await db.Embeddings.SingleOrDefaultAsync(x => x.OwnerType == ownerType && x.OwnerId == ownerId && x.ModelId == embedder.ModelId, cancellationToken);
        // Floats are kept in native byte layout, four bytes each, which Cosine reinterprets the
        // same way.
        var bytes = MemoryMarshal.AsBytes(embedding.Vector.AsSpan()).ToArray();
        if (existing is null) db.Embeddings.Add(new EmbeddingEntity { Id = Guid.NewGuid(), OwnerType = ownerType, OwnerId = ownerId, ModelId = embedder.ModelId, Dimension = embedding.Vector.Length, Vector = bytes, Norm = norm, CreatedAt = DateTimeOffset.UtcNow });
        else { existing.Vector = bytes; existing.Norm = norm; existing.Dimension = embedding.Vector.Length; }
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<VectorSearchResult>> SearchAsync(string ownerType, string query, int limit, CancellationToken cancellationToken = default)
    {
        var q = await embedder.EmbedAsync(query, cancellationToken);
        var qNorm = Math.Sqrt(q.Vector.Sum(x => x * x));
        // A zero query vector would make every score divide by zero, so it returns nothing.
        if (qNorm == 0) return Array.Empty<VectorSearchResult>();
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        var rows = await db.Embeddings.AsNoTracking()
            .Where(x => x.OwnerType == ownerType && x.ModelId == embedder.ModelId)
            .ToListAsync(cancellationToken);
        // All matching rows are scored before the limit applies, so the cost grows with the row
        // count.
        return rows.Select(x => new VectorSearchResult(x.OwnerId, Cosine(q.Vector, x.Vector, qNorm, x.Norm)))
            .OrderByDescending(x => x.Score)
            .Take(limit)
            .ToArray();
    }

    private static double Cosine(float[] query, byte[] stored, double queryNorm, double storedNorm)
    {
        if (storedNorm == 0) return 0;
        var values = MemoryMarshal.Cast<byte, float>(stored);
        // Vectors of a different dimension score 0.
        if (values.Length != query.Length) return 0;
        var width = Vector<float>.Count;
        var dot = Vector<float>.Zero;
        var i = 0;
        // The loop multiplies width floats per step; with 10 floats and a width of 8 it covers 0
        // to 7, and the tail loop adds 8 and 9.
        for (; i <= query.Length - width; i += width)
            dot += new Vector<float>(query, i) * new Vector<float>(values.Slice(i, width));
        double sum = 0;
        for (var lane = 0; lane < width; lane++) sum += dot[lane];
        for (; i < query.Length; i++) sum += query[i] * values[i];
        return sum / (queryNorm * storedNorm);
    }
}
