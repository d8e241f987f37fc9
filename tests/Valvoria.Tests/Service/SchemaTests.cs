/*
 * Applies the migrations to a fresh database and seeds two tenants, each owning a product with the
 * slug app and one licence. It then reads through a second context whose TenantFilter is acme and
 * expects only that tenant's rows back. Using the same slug under both tenants shows the slug only
 * needs to be unique within a tenant.
 */
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Data;

namespace Valvoria.Tests.Service;

public class SchemaTests
{
    [Fact]
    public void Migrations_BuildSchema_AndRowsRoundTripUnderTheTenantFilter()
    {
        var conn = ServiceFactory.CreateDatabase(Environment.GetEnvironmentVariable("VALVORIA_TEST_DB")
            ?? "Host=127.0.0.1;Port=55432;Database=valvoria;Username=valvoria;Password=valvoria");
        var options = new DbContextOptionsBuilder<ValvoriaDbContext>().UseNpgsql(conn).Options;
        using (var db = new ValvoriaDbContext(options))
        {
            // Migrate runs first, so an empty pending list means every migration was applied to
            // the new database.
            db.Database.Migrate();
            Assert.Empty(db.Database.GetPendingMigrations());
            db.Tenants.AddRange(new Tenant { Id = "acme", Name = "Acme", Slug = "acme" }, new Tenant { Id = "other", Name = "Other", Slug = "other" });
            db.Products.AddRange(new Product { TenantId = "acme", Slug = "app", Name = "App" }, new Product { TenantId = "other", Slug = "app", Name = "Other App" });
            db.Licenses.AddRange(new License { Id = "LIC-A", TenantId = "acme", Product = "app", Licensee = "Ada", Seats = 3 },
                new License { Id = "LIC-O", TenantId = "other", Product = "app", Licensee = "Bob" });
            db.SaveChanges();
        }
        // A new context with the filter set in its initializer reads the rows from the database
        // instead of reusing the entities the first context tracked.
        using (var db = new ValvoriaDbContext(options) { TenantFilter = "acme" })
        {
            var lic = Assert.Single(db.Licenses.ToList());
            Assert.Equal(("LIC-A", "Ada", 3), (lic.Id, lic.Licensee, lic.Seats));
            Assert.Equal("App", Assert.Single(db.Products.ToList()).Name);
        }
    }
}
