/*
 * Checks DbInitializer on SQLite files. A file created by TestDatabase.CreateAsync holds the EF
 * tables, the full-text tables and their trigger, and one built-in character, and initializing it
 * again adds neither a second character nor a backup. A file that already exists with pending
 * migrations is first copied to a mascot.db.bak-* file and then fully migrated.
 */
using DesktopMascot.Core.Domain;
using DesktopMascot.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Tests;

public class DbInitializerTests
{
    [Fact]
    public async Task NewFileGetsTablesFullTextTablesAndTheBuiltInCharacterOnce()
    {
        using var database = await TestDatabase.CreateAsync();
        // Runs a second initialization on the file that is already set up. The single character
        // and the absence of backups below show that the repeat changes nothing.
        await using (var again = database.CreateDbContext())
            await new DbInitializer(again).InitializeAsync();

        await using var context = database.CreateDbContext();
        // The alias to Value matters, because EF Core maps a scalar SqlQueryRaw result through a
        // column named Value.
        var tables = await context.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type IN ('table', 'trigger')").ToListAsync();
        Assert.Contains("messages", tables);
        Assert.Contains("memory_facts", tables);
        Assert.Contains("messages_fts", tables);
        Assert.Contains("facts_fts", tables);
        Assert.Contains("messages_fts_au", tables);
        var character = Assert.Single(await context.Characters.ToListAsync());
        Assert.Equal(BuiltInCharacters.TokinoId, character.Id);
        Assert.Empty(Directory.GetFiles(database.Folder, "*.bak-*"));
    }

    [Fact]
    public async Task ExistingFileWithPendingMigrationIsBackedUpFirst()
    {
        // The constructor alone leaves the file uninitialized. A raw table gives it content but no
        // migration history, so the initializer finds migrations pending.
        using var database = new TestDatabase();
        await using (var connection = new SqliteConnection("Data Source=" + database.File))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE notes (id INTEGER PRIMARY KEY)";
            await command.ExecuteNonQueryAsync();
        }

        await using var context = database.CreateDbContext();
        await new DbInitializer(context).InitializeAsync();

        // Exactly one backup file exists, and no migration is left pending afterwards.
        Assert.Single(Directory.GetFiles(database.Folder, "mascot.db.bak-*"));
        Assert.Empty(await context.Database.GetPendingMigrationsAsync());
    }
}
