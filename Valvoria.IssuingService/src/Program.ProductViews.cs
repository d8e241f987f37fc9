/*
 * Answers coverage checks and issues signed coverage blocks at activation. Both paths read the
 * license's coverage settings through CoverageService, turn them into a coverage set with
 * CoverageLedger, and decide a requested version with CoverageEvaluator. The entitlement date is
 * resolved before each evaluation. A CoverageException becomes a problem response in the check
 * path and an empty pair in the activation path. The rest is a maintenance middleware that blocks
 * writing HTTP methods, plus helpers that fold license rows, monthly counts, activation counts and
 * product tiers into view records.
 */
using System.Text.Json;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
        // Reports whether a given version of the license's product is covered.
        internal static async Task<IResult> CheckLicenseCoverageAsync(
            string id, HttpContext ctx, TeamService team, ValvoriaDbContext db,
            string version, string? on, string? channel)
        {
            // The capability check runs before any parsing or lookup, so unauthorized callers
            // learn nothing about the license; the returned caller supplies the tenant for every
            // later call.
            var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
            if (denied != null) return denied;

            // The version is parsed before the license lookup, so a malformed version gets 400
            // even for an unknown id.
            if (!SemVer.TryParse(version, out var requested))
                return Results.BadRequest(new { error = "version must be a semantic version (e.g. 2.1.0)" });

            var license = await db.Licenses.FirstOrDefaultAsync(l => l.Id == id);
            if (license == null)
                return Results.NotFound(new { error = UiMessages.Format("err.licenseNotFound", id) });

            var coverage = new CoverageService(db);
            try
            {
                // The optional on value and the current UTC time are handed to the service, which
                // works out the date used for entitlement.
                var entitlementDate = await coverage.ResolveEntitlementDateAsync(
                    who.TenantId, license.Product, version, on, DateTime.UtcNow);
                var view = await coverage.ReadAsync(who.TenantId, id);
                var set = CoverageLedger.ToCoverageSet(view.Configured, view.Mode, view.Ledger);
                // Only this path forwards a channel; the activation path evaluates with none.
                var decision = CoverageEvaluator.Evaluate(set, requested, entitlementDate, channel);
                return Results.Ok(new CoverageCheckView(
                    decision.Status.ToString(),
                    decision.Reason.ToString(),
                    decision.NewestCovered?.ToString()));
            }
            catch (CoverageException ex)
            {
                return Problem(ex);
            }
        }

        // Issues the signed coverage block for a successful activation and,
        // when the client sent a version, the coverage decision for it.
        internal static async Task<(string?, CoverageDecisionDto?)> IssueCoverageBlockAsync(
            ActivateRequest req, ActivationOutcome o, ValvoriaDbContext db, SelfLicenseHolder self)
        {
            // A block is only produced when the client sent a coverage marker and the activation
            // succeeded with a license; otherwise both parts are null.
            if (!req.CoverageV.HasValue || o.Status != "ok" || o.License == null)
                return (null, null);

            // Without a signing key for the tenant and product, no block can be signed, so
            // coverage is skipped instead of failing the activation.
            var signingKey = await ResolveSigningKeyAsync(o.License.TenantId, o.License.Product, db);
            if (string.IsNullOrEmpty(signingKey))
                return (null, null);

            bool entitled;
            // In operator mode, entitlement comes from the tenant's plan key being in the
            // configured list; a tenant without a plan is checked with an empty key.
            if (operatorMode)
            {
                var plans = coverageEntitledPlans;
                var plan = await TenantPlanAsync(o.License.TenantId, db);
                entitled = plans.Contains(plan?.Key ?? "");
            }
            else
            {
                // Outside operator mode, entitlement follows the self-license's coverage feature.
                entitled = self.State.HasFeature("coverage");
            }

            // One timestamp is shared, so the block and the decision use the same instant.
            var now = DateTime.UtcNow;
            var coverage = new CoverageService(db);
            string block;
            try
            {
                // Unentitled tenants still get a block; the negated flag is passed so the service
                // can mark it accordingly.
                block = await coverage.IssueBlockAsync(
                    o.License.TenantId, o.License.Id, o.License.Product, signingKey, now, !entitled);
            }
            catch (CoverageException)
            {
                // Issue failures drop both parts, leaving the activation response itself intact.
                return (null, null);
            }

            CoverageDecisionDto? decision = null;
            // An unparseable version yields no decision while the block is still returned.
            if (!string.IsNullOrWhiteSpace(req.CoverageVersion) && SemVer.TryParse(req.CoverageVersion, out var requested))
            {
                var view = await coverage.ReadAsync(o.License.TenantId, o.License.Id);
                // When not entitled, the configured mode is replaced with Unenforced, so the
                // decision does not apply the tenant's enforcement settings.
                var mode = entitled ? view.Mode : CoverageMode.Unenforced;
                var set = CoverageLedger.ToCoverageSet(view.Configured, mode, view.Ledger);
                var entitlementDate = await coverage.ResolveEntitlementDateAsync(
                    o.License.TenantId, o.License.Product, req.CoverageVersion, req.CoverageOn, now);
                var result = CoverageEvaluator.Evaluate(set, requested, entitlementDate, null);
                decision = new CoverageDecisionDto(
                    result.Status.ToString(),
                    result.Reason.ToString(),
                    result.NewestCovered?.ToString());
            }

            return (block, decision);
        }

    // While maintenance is active, state-changing requests are answered with 503.
    private static Func<HttpContext, Func<Task>, Task> RejectWritesDuringMaintenance(MaintenanceGate gate) =>
        async (ctx, next) =>
        {
            // Only POST, PUT, PATCH and DELETE are blocked; reads pass through even while
            // maintenance is active.
            var method = ctx.Request.Method;
            if (gate.Active)
            {
                if (HttpMethods.IsPost(method) || HttpMethods.IsPut(method)
                    || HttpMethods.IsPatch(method) || HttpMethods.IsDelete(method))
                {
                    // The response is written here and next is never called, so the endpoint does
                    // not run.
                    await Results.Json(new { error = gate.Reason }, statusCode: 503).ExecuteAsync(ctx);
                    return;
                }
            }
            await next();
        };

    private sealed record ProductLicenseRow(string Product, bool Revoked, DateTime? ExpiryUtc, int Seats);

    private sealed record ProductLicenseSummary(string Product, int Licenses, int Active, int ExpiringSoon, int Seats);

    /// <summary>
    /// Licenses and Seats include revoked rows, while Active counts only non-revoked ones.
    /// </summary>
    private static ProductLicenseSummary SummarizeProduct(
        IGrouping<string, ProductLicenseRow> g, DateTime now, DateTime soon) =>
        new(g.Key,
            g.Count(),
            g.Count(r => !r.Revoked),
            g.Count(r => ExpiresSoon(r, now, soon)),
            g.Sum(r => r.Seats));

    /// <summary>
    /// The window is open at now and closed at soon: with soon 30 days ahead, an expiry exactly at
    /// soon counts, one at now does not; revoked or open-ended licenses never count.
    /// </summary>
    private static bool ExpiresSoon(ProductLicenseRow r, DateTime now, DateTime soon)
    {
        if (!r.Revoked && r.ExpiryUtc.HasValue && r.ExpiryUtc.Value > now)
            return r.ExpiryUtc.Value <= soon;
        return false;
    }

    private sealed record MonthCount(string Month, int Count);

    /// <summary>
    /// Step i is counted from the month of since and only year and month are compared, so with
    /// since in November, i = 2 gives January of the next year and ignores days.
    /// </summary>
    private static MonthCount CountCreatedInMonth(DateTime since, int i, List<DateTime> createdDates)
    {
        var m = since.AddMonths(i);
        return new MonthCount(
            m.ToString("yyyy-MM"),
            createdDates.Count(c => c.Year == m.Year && c.Month == m.Month));
    }

    private sealed record ProductUsage(string Product, int Licenses, int Active);

    private sealed record ProductUsageView(string Product, int Licenses, int Active, int Activations);

    /// <summary>
    /// Products with no activation entry report 0 instead of failing the lookup.
    /// </summary>
    private static ProductUsageView WithActivations(ProductUsage p, Dictionary<string, int> actByProduct) =>
        new(p.Product, p.Licenses, p.Active,
            actByProduct.TryGetValue(p.Product, out var activations) ? activations : 0);

    private sealed record ProductTierView(
        string Name,
        int Seats,
        Dictionary<string, string> Entitlements,
        long? CreditAllowance,
        string CreditUnit,
        string CreditCadence,
        string CreditOveragePolicy,
        CoveragePolicyInput CoveragePolicy);

    private sealed record ProductView(
        string Slug,
        string Name,
        string Description,
        string CreatedAt,
        int Licenses,
        int Active,
        int TrialDays,
        string TrialTier,
        int TrialSeats,
        string SigningPublicKey,
        List<string> PreviousSigningPublicKeys,
        IEnumerable<ProductTierView> Tiers);

    private static ProductView ToProductView(
        Product p,
        Dictionary<string, int> counts,
        Dictionary<string, int> activeCounts,
        List<ProductTier> tiers)
    {
        // Earlier keys are stored as a JSON array; an empty column or a JSON null both become an
        // empty list.
        var previousKeys = !string.IsNullOrEmpty(p.PreviousSigningPublicKeysJson)
            ? JsonSerializer.Deserialize<List<string>>(p.PreviousSigningPublicKeysJson) ?? new List<string>()
            : new List<string>();

        // CreatedAt uses the round-trip "O" format so clients can parse it back exactly.
        return new ProductView(
            p.Slug,
            p.Name,
            p.Description,
            p.CreatedAt.ToString("O"),
            counts.TryGetValue(p.Slug, out var licenses) ? licenses : 0,
            activeCounts.TryGetValue(p.Slug, out var active) ? active : 0,
            p.TrialDays,
            p.TrialTier,
            p.TrialSeats,
            p.SigningPublicKey,
            previousKeys,
            tiers.Where(t => t.Product == p.Slug)
                .OrderBy(t => t.Name)
                .Select(t => new ProductTierView(
                    t.Name,
                    t.Seats,
                    ParseEntitlementsOrEmpty(t.EntitlementsJson),
                    t.CreditAllowance,
                    t.CreditUnit,
                    t.CreditCadence,
                    t.CreditOveragePolicy,
                    ParseCoveragePolicy(t.CoveragePolicyJson))));
    }

    /// <summary>
    /// Matching uses plain string equality, so case or whitespace differences are not the same
    /// source.
    /// </summary>
    private static bool FromSource(CoverageGrant g, string sref) => g.SourceRef == sref;

    /// <summary>
    /// Trial errors carry the contact alongside the message so clients can point users somewhere.
    /// </summary>
    private static IResult TrialError(int status, string message, string trialContact) =>
        Results.Json(new { error = message, contact = trialContact }, statusCode: status);
}
