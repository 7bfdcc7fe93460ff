/*
 * Lets EF Core design-time tools build the context outside the app's host. It points at a fixed
 * SQLite file resolved against the working directory and ignores args.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace DesktopMascot.Data;

public sealed class MascotDbContextFactory : IDesignTimeDbContextFactory<MascotDbContext>
{
    public MascotDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<MascotDbContext>()
            .UseSqlite("Data Source=mascot.design.db")
            .Options;
        return new MascotDbContext(options);
    }
}
