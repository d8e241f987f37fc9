/*
 * Reads licenses with their activations, optionally limited to one product, and flattens them into
 * an export bundle whose timestamps are round-trip "O" format UTC strings. Licenses are ordered by
 * creation time and each license's activations by first sighting; the bundle's counts come from
 * the flattened arrays.
 */
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;

public record ExportedLicense(
    string Id,
    string Product,
    string Licensee,
    string Tier,
    int Seats,
    string? ExpiryUtc,
    bool Revoked,
    bool Trial,
    string Notes,
    string CreatedAtUtc,
    ExportedActivation[] Activations);

public sealed class ExportService
{
    private readonly ValvoriaDbContext _db;

    public ExportService(ValvoriaDbContext db) => _db = db;

    public async Task<ExportBundle> ExportAsync(string? product = null)
    {
        // Include loads each license's activations in the same query, so the in-memory mapping
        // below has them.
        var q = _db.Licenses.Include(l => l.Activations).AsQueryable();
        // A null or empty product applies no filter, so every license is exported.
        if (!string.IsNullOrEmpty(product))
            q = q.Where(l => l.Product == product);

        var licenses = await q.OrderBy(l => l.CreatedAt).ToListAsync().ConfigureAwait(false);

        var exported = licenses.Select(l => new ExportedLicense(
            l.Id, l.Product, l.Licensee, l.Tier, l.Seats,
            l.ExpiryUtc?.ToUniversalTime().ToString("O"),
            l.Revoked, l.Trial, l.Notes,
            l.CreatedAt.ToUniversalTime().ToString("O"),
            l.Activations
                .OrderBy(a => a.FirstSeen)
                .Select(a => new ExportedActivation(
                    a.MachineId,
                    a.FirstSeen.ToUniversalTime().ToString("O"),
                    a.LastSeen.ToUniversalTime().ToString("O")))
                .ToArray()))
            .ToArray();

        // ActivationCount sums the per-license array lengths: two licenses with 3 and 0
        // activations give 3.
        return new ExportBundle(
            ExportedAtUtc: DateTime.UtcNow.ToString("O"),
            LicenseCount: exported.Length,
            ActivationCount: exported.Sum(l => l.Activations.Length),
            Licenses: exported);
    }
}
