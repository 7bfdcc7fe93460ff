/*
 * Gives each test its own SQLite database file in a fresh temporary folder, created through
 * DbInitializer by CreateAsync, and acts as a context factory so repositories open new contexts on
 * that file.
 */
using DesktopMascot.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Tests;

/// <summary>A SQLite file in a temporary folder, made by DbInitializer as the program makes it.</summary>
public sealed class TestDatabase : IDbContextFactory<MascotDbContext>, IDisposable
{
    public TestDatabase()
    {
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mascot-tests-" + Guid.NewGuid().ToString("N"));
    public string File => Path.Combine(Folder, "mascot.db");

    public MascotDbContext CreateDbContext() =>
        new(new DbContextOptionsBuilder<MascotDbContext>().UseSqlite("Data Source=" + File).Options);

    public static async Task<TestDatabase> CreateAsync()
    {
        var database = new TestDatabase();
        await using var context = database.CreateDbContext();
        await new DbInitializer(context).InitializeAsync();
        return database;
    }

    public void Dispose()
    {
        // Pooled connections can keep the file open, so the pools are cleared first; a delete that
        // still fails with IOException is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
