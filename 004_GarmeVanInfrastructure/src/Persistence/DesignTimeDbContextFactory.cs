/*
 * Gives EF Core design-time tools a context on a separate relative "design_time.db" file, apart
 * from the application's database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace GarmeVan.Infrastructure.Persistence;

public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<GarmeVanDbContext>
{
    public GarmeVanDbContext CreateDbContext(string[] args)
    {
        return new GarmeVanDbContext(SqliteDb.Options(SqliteDb.ConnectionString("design_time.db", createDirectory: true)));
    }
}
