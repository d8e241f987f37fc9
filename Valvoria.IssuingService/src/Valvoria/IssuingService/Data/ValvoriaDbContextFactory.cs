using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Valvoria.IssuingService.Data;

/// <summary>
/// Design-time factory for EF Core tooling (migrations). Uses a generic
/// connection string so `dotnet ef migrations add` works without a live DB.
/// </summary>
public sealed class ValvoriaDbContextFactory : IDesignTimeDbContextFactory<ValvoriaDbContext>
{
    /// <summary>
    /// EF Core tooling calls this only at design time; args come from the tooling command line and
    /// are ignored here.
    /// </summary>
    public ValvoriaDbContext CreateDbContext(string[] args)
    {
        // No connection is opened when building options, so migrations can be generated without
        // this database running.
        var options = new DbContextOptionsBuilder<ValvoriaDbContext>()
            .UseNpgsql("Host=localhost;Database=valvoria;Username=valvoria;Password=valvoria")
            .Options;

        return new ValvoriaDbContext(options);
    }
}
