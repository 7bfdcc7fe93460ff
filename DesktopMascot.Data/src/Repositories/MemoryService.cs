using DesktopMascot.Core.Persistence;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Data.Repositories;

/// <summary>Recalls the facts that go into a prompt.</summary>
public sealed class MemoryService(IDbContextFactory<MascotDbContext> contexts, VectorIndex vectors, FtsIndex fts)
{
    /// <summary>
    /// Pinned facts first, then active facts matching the query by vector and by full text, best
    /// first and without repeats, cut at <paramref name="limit"/> items and at
    /// <paramref name="tokenBudget"/> estimated tokens. The returned facts are marked used.
    /// </summary>
    public async Task<IReadOnlyList<MemoryFactRecord>> RecallAsync(
        Guid characterId, string query, int limit, int tokenBudget, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        var memories = new MemoryRepository(db, fts);
        var pinned = await memories.GetPinnedAsync(characterId, cancellationToken);
        var active = (await memories.GetActiveAsync(characterId, cancellationToken)).ToDictionary(x => x.Id);

        IEnumerable<Guid> byVector = [];
        try
        {
            // Every fact vector is ranked, since expired facts and other characters' facts share
            // the table and are filtered out below.
            byVector = (await vectors.SearchAsync(MemoryRepository.OwnerType, query, int.MaxValue, cancellationToken))
                .Where(x => x.Score > 0)
                .Select(x => x.OwnerId);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // No embedder (no API key, network down): recall goes on with full text alone.
        }
        var byText = await fts.SearchAsync(query, Math.Max(limit, 1) * 4, cancellationToken);

        var result = new List<MemoryFactRecord>();
        var tokens = 0;
        foreach (var fact in pinned.Concat(byVector.Concat(byText).Where(active.ContainsKey).Select(x => active[x])).DistinctBy(x => x.Id))
        {
            var cost = EstimateTokens(fact.Content);
            if (result.Count >= limit || tokens + cost > tokenBudget) break;
            result.Add(fact);
            tokens += cost;
        }
        if (result.Count > 0) await memories.TouchAsync(result.Select(x => x.Id), cancellationToken);
        return result;
    }

    /// <summary>Roughly one token per character, which holds for Japanese text.</summary>
    private static int EstimateTokens(string text) => Math.Max(1, text.Length);
}
