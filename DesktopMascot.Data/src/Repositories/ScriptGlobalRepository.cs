/*
 * Stores named script globals (name, value type, value text) in the database, opening a new
 * context from the factory for each call. Loading returns every row sorted by name, untracked.
 * Saving treats the given list as the complete set: it deletes rows whose names are absent, then
 * updates or inserts the rest and commits them together.
 */
using DesktopMascot.Core.Persistence;
using DesktopMascot.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Data.Repositories;

public sealed class ScriptGlobalRepository : IScriptGlobalRepository
{
    private readonly IDbContextFactory<MascotDbContext> _contexts;

    public ScriptGlobalRepository(IDbContextFactory<MascotDbContext> contexts)
    {
        _contexts = contexts;
    }

    public async Task<IReadOnlyList<ScriptGlobalRecord>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
        return await context.ScriptGlobals
            .AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new ScriptGlobalRecord(x.Name, x.ValueType, x.ValueText))
            .ToListAsync(cancellationToken);
    }

    public async Task SaveAsync(IReadOnlyList<ScriptGlobalRecord> values, CancellationToken cancellationToken = default)
    {
        await using var context = await _contexts.CreateDbContextAsync(cancellationToken);
        var names = values.Select(x => x.Name).ToArray();
        // Runs directly against the database, apart from the later SaveChangesAsync, so deletions
        // persist even if that save fails; an empty list removes every row.
        await context.ScriptGlobals.Where(x => !names.Contains(x.Name)).ExecuteDeleteAsync(cancellationToken);

        foreach (var value in values)
        {
            // The loaded entity is tracked, so the assignments below become updates.
            var entity = await context.ScriptGlobals.FirstOrDefaultAsync(x => x.Name == value.Name, cancellationToken);
            if (entity is null)
            {
                entity = new ScriptGlobalEntity { Name = value.Name };
                context.ScriptGlobals.Add(entity);
            }

            entity.ValueType = value.ValueType;
            entity.ValueText = value.ValueText;
        }

        // Writes all inserts and updates in one call.
        await context.SaveChangesAsync(cancellationToken);
    }
}
