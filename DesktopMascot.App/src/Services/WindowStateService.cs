/*
 * Loads and saves a named window's position and visibility, one row per name, opening and
 * disposing a fresh database context for every call.
 */
using DesktopMascot.Data;
using DesktopMascot.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.App.Services;

public sealed class WindowStateService
{
    private readonly IDbContextFactory<MascotDbContext> _factory;

    public WindowStateService(IDbContextFactory<MascotDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<WindowStateEntity?> LoadAsync(string name, CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        // Read without tracking. SingleOrDefault gives null when no row has the name and throws if
        // several do.
        try { return await db.WindowStates.AsNoTracking().SingleOrDefaultAsync(x => x.ObjectName == name, ct); }
        finally { await db.DisposeAsync(); }
    }

    public async Task SaveAsync(string name, int x, int y, bool visible, CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        try
        {
            // Updates the existing row or adds one, stamping UpdatedAt with the current UTC time
            // either way.
            var state = await db.WindowStates.SingleOrDefaultAsync(v => v.ObjectName == name, ct);
            if (state is null)
                db.WindowStates.Add(new WindowStateEntity { ObjectName = name, X = x, Y = y, IsVisible = visible, UpdatedAt = DateTimeOffset.UtcNow });
            else
            {
                state.X = x; state.Y = y; state.IsVisible = visible; state.UpdatedAt = DateTimeOffset.UtcNow;
            }
            await db.SaveChangesAsync(ct);
        }
        finally { await db.DisposeAsync(); }
    }
}
