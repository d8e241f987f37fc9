/*
 * Serves two read-only reporting endpoints: a license report with aggregate totals and a list of
 * recent credit events. Each handler first runs the Read capability check through czc and returns
 * its denial result unchanged when there is one. It then builds an EF Core query, narrows it by
 * whichever optional filters are non-empty, and projects rows in the database. The rows are
 * returned with a UTC timestamp in round-trip ("O") format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;

public partial class Program
{
    private sealed partial class iz
    {
        internal async Task<IResult> GetLicenseReportAsync(string product, HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            // The second tuple element is discarded, and the check runs before any database query.
            var (denied, _) = await czc(ctx, Capability.Read, team, db);
            if (denied != null)
            {
                return denied;
            }

            IQueryable<License> query = db.Licenses.AsQueryable();
            // A null or empty product means no filter, so every license is reported.
            if (!string.IsNullOrEmpty(product))
            {
                query = query.Where(l => l.Product == product);
            }

            // Activations.Count and the expiry formatting are part of the database projection; a
            // license without an expiry yields null instead of a string.
            List<eq<string, string, string, string, int, int, bool, string>> rows = await query
                .Select(l => new eq<string, string, string, string, int, int, bool, string>(
                    l.Id,
                    l.Product,
                    l.Licensee,
                    l.Tier,
                    l.Seats,
                    l.Activations.Count,
                    l.Revoked,
                    l.ExpiryUtc.HasValue ? l.ExpiryUtc.Value.ToString("O") : null))
                .ToListAsync(default(CancellationToken));

            // Totals are summed in memory over the loaded rows, e.g. two licenses with 5 and 10
            // seats give a count of 2 and a seat total of 15.
            er<int, int, int> totals = new er<int, int, int>(
                rows.Count,
                rows.Sum(r => r.Seats),
                rows.Sum(r => r.used));

            return Results.Ok(new es<string, er<int, int, int>, List<eq<string, string, string, string, int, int, bool, string>>>(
                DateTime.UtcNow.ToString("O"), totals, rows));
        }

        internal async Task<IResult> GetCreditEventsAsync(string license, string type, HttpContext ctx, TeamService team, ValvoriaDbContext db)
        {
            var (denied, _) = await czc(ctx, Capability.Read, team, db);
            if (denied != null)
            {
                return denied;
            }

            IQueryable<CreditEvent> query = db.CreditEvents.AsQueryable();
            if (!string.IsNullOrEmpty(license))
            {
                query = query.Where(x => x.LicenseId == license);
            }

            // The filters combine with AND, so supplying both narrows to events matching both.
            if (!string.IsNullOrEmpty(type))
            {
                query = query.Where(x => x.Type == type);
            }

            // Newest-first ordering before Take(500) keeps only the latest 500 matches, with no
            // paging to reach older ones.
            List<fd<string, string, string, string, long, long?, string>> events = await query
                .OrderByDescending(x => x.At)
                .Take(500)
                .Select(x => new fd<string, string, string, string, long, long?, string>(
                    x.Id.ToString(),
                    x.PoolId.ToString(),
                    x.LicenseId,
                    x.Type,
                    x.Balance,
                    x.SuggestedTopUp,
                    x.At.ToString("O")))
                .ToListAsync(default(CancellationToken));

            return Results.Ok(new fe<string, List<fd<string, string, string, string, long, long?, string>>>(
                DateTime.UtcNow.ToString("O"), events));
        }
    }
}
