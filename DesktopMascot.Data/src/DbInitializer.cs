using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Data;

public sealed class DbInitializer(MascotDbContext context)
{
    private MascotDbContext _context = context;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Pending migrations are read before MigrateAsync runs, so a backup is taken only when the
        // schema is about to change. A brand-new database has no file yet and gets no backup.
        var pending = await _context.Database.GetPendingMigrationsAsync(cancellationToken);
        var connection = _context.Database.GetDbConnection();
        if (pending.Any() && connection is SqliteConnection sqliteConnection && File.Exists(sqliteConnection.DataSource))
        {
            CreateBackup(sqliteConnection.DataSource);
        }

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await _context.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", cancellationToken);
        await _context.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=ON;", cancellationToken);
        await _context.Database.MigrateAsync(cancellationToken);
        await EnsureBuiltInCharactersAsync(cancellationToken);
    }

    private async Task EnsureBuiltInCharactersAsync(CancellationToken cancellationToken)
    {
        // An existing row with the built-in Id means seeding already happened, so repeated
        // startups insert nothing.
        if (await _context.Characters.AnyAsync(x => x.Id == Core.Domain.BuiltInCharacters.TokinoId, cancellationToken))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // A row already holding the built-in Name would collide with the unique index on Name. It
        // is renamed with its own Id appended and saved before the insert, so the rename reaches
        // the database first.
        var legacyConflict = await _context.Characters.SingleOrDefaultAsync(x => x.Name == "tokino", cancellationToken);
        if (legacyConflict is not null)
        {
            legacyConflict.Name = $"tokino-legacy-{legacyConflict.Id:N}";
            await _context.SaveChangesAsync(cancellationToken);
        }

        _context.Characters.Add(new()
        {
            Id = Core.Domain.BuiltInCharacters.TokinoId,
            Name = "tokino",
            DisplayName = "ときの",
            Persona = "白黒刻乃",
            AssetDir = "tokino",
            CreatedAt = now,
            UpdatedAt = now
        });
        await _context.SaveChangesAsync(cancellationToken);
    }

    private static void CreateBackup(string databasePath)
    {
        var backupPath = databasePath + ".bak-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
        File.Copy(databasePath, backupPath, overwrite: true);
        // Only the three newest backups by creation time are kept and older ones are deleted. The
        // timestamp has one-second resolution, so two backups in the same second share a name and
        // the later one overwrites the earlier.
        foreach (var oldBackup in Directory.GetFiles(Path.GetDirectoryName(databasePath)!, Path.GetFileName(databasePath) + ".bak-*")
                     .OrderByDescending(File.GetCreationTimeUtc)
                     .Skip(3))
        {
            File.Delete(oldBackup);
        }
    }
}
