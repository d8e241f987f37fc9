/*
 * Adds coverage data to a successful activation. Coverage is attempted only when the client sent
 * CoverageV and the outcome is "ok" with a licence. A block is then issued, and a decision is
 * evaluated only if the client also named a version that parses as SemVer.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using Valvoria.Coverage;

namespace Valvoria.IssuingService;

public partial class Program
{
    public static async Task<(string? LicenseId, CoverageDecisionDto? Coverage)> CoverageDecisionAsync(ActivateRequest req, ActivationOutcome o, ValvoriaDbContext db, SelfLicenseHolder self)
    {
        // In any of these cases the pair is (null, null), so the activation answer carries no
        // coverage fields.
        if (req.CoverageV == null || o.Status != "ok" || o.License == null) return (null, null);
        var licenseId = await issueCoverageSessionAsync(o.License.TenantId, o.License.Product, db);
        if (string.IsNullOrEmpty(licenseId)) return (null, null);
        
        bool hasCov = false;
        if (operatorMode)
        {
            var ce = coverageEntitledPlans;
            var p = await GetPlanForTenantAsync(o.License.TenantId, db);
            // A tenant with no plan is checked as the empty key, the same way as the export
            // handler.
            hasCov = ce.Contains(p?.Key ?? "");
        }
        else { hasCov = self.State.HasFeature("coverage"); }
        
        var at = DateTime.UtcNow;
        var covSvc = new CoverageService(db);
        string? newest;
        try {
            // A CoverageException drops all coverage output instead of failing the activation.
            newest = await covSvc.IssueBlockAsync(o.License.TenantId, o.License.Id, o.License.Product, licenseId, at, !hasCov);
        } catch (CoverageException) { return (null, null); }
        
        CoverageDecisionDto? decision = null;
        // An unparseable CoverageVersion still returns the issued block, but with a null decision.
        if (!string.IsNullOrWhiteSpace(req.CoverageVersion) && SemVer.TryParse(req.CoverageVersion!, out var requested))
        {
            var view = await covSvc.ReadAsync(o.License.TenantId, o.License.Id);
            // Without entitlement, the stored mode is overridden to Off before the coverage set is
            // built.
            var mode = hasCov ? view.Mode : CoverageMode.Off;
            var set = CoverageLedger.ToCoverageSet(view.Configured, mode, view.Ledger);
            // The same `at` used to issue the block is passed on with the client's CoverageOn text
            // to resolve the entitlement date.
            var date = await covSvc.ResolveEntitlementDateAsync(o.License.TenantId, o.License.Product, req.CoverageVersion!, req.CoverageOn, at);
            var evd = CoverageEvaluator.Evaluate(set, requested, date);
            decision = new CoverageDecisionDto(evd.Status.ToString(), evd.Reason.ToString(), evd.NewestCovered?.ToString());
        }
        
        return (newest, decision);
    }
}
