using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Data.Repositories;

/// <summary>Full-text side of memory on the trigram FTS5 table facts_fts.</summary>
public sealed class FtsIndex(IDbContextFactory<MascotDbContext> contexts)
{
    public async Task IndexAsync(Guid factId, string text, CancellationToken cancellationToken = default)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        var id = factId.ToString();
        await db.Database.ExecuteSqlAsync($"DELETE FROM facts_fts WHERE fact_id = {id}", cancellationToken);
        await db.Database.ExecuteSqlAsync($"INSERT INTO facts_fts(fact_id, content) VALUES ({id}, {text})", cancellationToken);
    }

    /// <summary>
    /// Fact ids best match first. The query's trigrams are OR-ed, so a fact sharing any three
    /// characters matches and more shared trigrams rank higher; a query shorter than three
    /// characters finds nothing.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> SearchAsync(string query, int limit, CancellationToken cancellationToken = default)
    {
        var trigrams = Enumerable.Range(0, Math.Max(0, query.Length - 2))
            .Select(i => query.Substring(i, 3))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .Select(x => "\"" + x.Replace("\"", "\"\"") + "\"")
            .ToArray();
        if (trigrams.Length == 0) return [];
        var match = string.Join(" OR ", trigrams);
        await using var db = await contexts.CreateDbContextAsync(cancellationToken);
        var ids = await db.Database
            .SqlQuery<string>($"SELECT fact_id AS Value FROM facts_fts WHERE facts_fts MATCH {match} ORDER BY rank LIMIT {limit}")
            .ToListAsync(cancellationToken);
        return ids.Select(Guid.Parse).ToArray();
    }
}
