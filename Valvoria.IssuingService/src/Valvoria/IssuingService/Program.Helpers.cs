using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http.Extensions;
using Valvoria.Coverage;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Valvoria.Licensing;
using Npgsql;

public partial class Program
{
    internal static OAuthApp? BootstrapApp(string idKey, string secretKey)
    {
        string? id = Environment.GetEnvironmentVariable(idKey);
        string? sec = Environment.GetEnvironmentVariable(secretKey);
        return (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(sec)) ? null : new OAuthApp(id, sec);
    }
    /// <summary>Client IP (the connection's remote address, as set by forwarded-headers handling for known proxies, else "unknown").</summary>
    internal static string ClientIp(HttpContext ctx)
    {
        return ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }
    /// <summary>JSON-serialise a string array.</summary>
    internal static string SqlJsonArray(params string[] items) => System.Text.Json.JsonSerializer.Serialize(items);
    /// <summary>Consumer view of a license's effective terms (null for admin/no-license responses).</summary>
    internal static LicenseSummary? LicenseView(License? l) => l is null ? null
        : new LicenseSummary(l.Licensee, l.Product, l.Tier, l.ExpiryUtc?.ToString("O"), l.Trial, l.Revoked);
    /// <summary>Full admin view of a license (entitlements parsed for programmatic use).</summary>
    internal static AdminLicenseView LicenseAdminView(License l, int used)
    {
        Dictionary<string, string>? ent = null;
        if (!string.IsNullOrEmpty(l.EntitlementsJson))
        {
            try { ent = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(l.EntitlementsJson); }
            catch { /* corrupt entitlements JSON — ignore */ }
        }
        return new AdminLicenseView(l.Id, l.Licensee, l.Product, l.Tier, l.Seats, used, l.ExpiryUtc?.ToString("O"),
            l.Revoked, l.Trial, l.CreatedAt.ToString("O"), l.ContactEmail, l.Notes, l.OrderRef, l.ResellerId, ent,
            l.CoverageConfigured, l.CoverageMode, l.CoverageSupportUntilUtc?.ToString("O"));
    }
    /// <summary>Build an activation/lease response with the consumer License view attached.</summary>
    internal static IResult ActivateOk(ActivationOutcome o, string? lease, string? coverageBlock = null,
        CoverageDecisionDto? coverage = null)
        => Results.Ok(new ActivateResponse(o.Status, o.Seats, o.Used, LicenseView(o.License), lease, coverageBlock, coverage));
    /// <summary>Constant-time string comparison — length-checked FixedTimeEquals, so unequal lengths never throw.</summary>
    internal static bool SecureEquals(string a, string b)
    {
        byte[] x = Encoding.UTF8.GetBytes(a), y = Encoding.UTF8.GetBytes(b);
        return x.Length == y.Length && CryptographicOperations.FixedTimeEquals(x, y);
    }
    /// <summary>Per-tenant webhook signing secret.</summary>
    internal static string NewWebhookSecret() => "whsec_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>(Re)writes a tenant's credit pool from its linked tier: creates the pool + an initial
    /// grant when missing, or (when <paramref name="refill"/>) tops the balance up to the allowance with a
    /// deduplicated reset. A no-op for tiers without an allowance.</summary>
    internal static async Task ApplyTierAllowanceAsync(License license, CreditService credits, ValvoriaDbContext db, DateTime now, bool refill)
    {
        var tier = await db.ProductTiers.IgnoreQueryFilters().FirstOrDefaultAsync(t => t.TenantId == license.TenantId && t.Product == license.Product && t.Name == license.Tier);
        if (tier?.CreditAllowance is not { } allowance || allowance <= 0) return;
        string unit = string.IsNullOrWhiteSpace(tier.CreditUnit) ? "credits" : tier.CreditUnit!;
        string cadence = string.IsNullOrWhiteSpace(tier.CreditCadence) ? "monthly" : tier.CreditCadence!;
        string overage = string.IsNullOrWhiteSpace(tier.CreditOveragePolicy) ? "hard_stop" : tier.CreditOveragePolicy!;

        var pool = await db.CreditPools.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.LicenseId == license.Id && p.Product == license.Product && p.Name == unit);
        if (pool is null)
        {
            pool = await credits.CreatePoolAsync(new CreditPool
            {
                TenantId = license.TenantId, LicenseId = license.Id, Product = license.Product, Name = unit, Unit = unit,
                OveragePolicy = overage, Toppable = cadence == "once", Rollover = false, ResetCadence = cadence, LicenseExpiryInvalidates = true
            });
            await credits.AppendAsync(pool.Id, license.TenantId, allowance, "grant", "included", "tier-initial:" + license.Id, now);
            return;
        }
        if (!refill || cadence == "once") return; // 'once' = one-shot, never auto-refreshed

        string period = cadence == "annual" ? now.ToString("yyyy") : now.ToString("yyyy-MM");
        long balance = await credits.BalanceAsync(pool.Id);
        long delta = allowance - balance;
        if (delta > 0)
            await credits.AppendAsync(pool.Id, license.TenantId, delta,
                "reset", "included", "tier-refill:" + license.Id + ":" + period, now);
    }

    /// <summary>Resolves the calling tenant's plan (null = uncapped).</summary>
    internal static async Task<Plan?> TenantPlanAsync(string tenantId, ValvoriaDbContext db)
    {
        var tenant = await db.Tenants.FirstOrDefaultAsync(x => x.Id == tenantId);
        return string.IsNullOrEmpty(tenant?.Plan) ? null : await db.Plans.FirstOrDefaultAsync(p => p.Key == tenant.Plan);
    }

    /// <summary>The calling tenant: the X-Tenant header, else "default".</summary>
    internal static string TenantOf(HttpContext ctx)
    {
        string hdr = ctx.Request.Headers["X-Tenant"].ToString();
        return string.IsNullOrEmpty(hdr) ? "default" : hdr;
    }

    /// <summary>Derives an org name from the first label of a work email domain, capitalised; free
    /// webmail domains fall back to the local part so a webmail signup still gets a sane workspace name.</summary>
    internal static string OrgNameFromEmail(string email)
    {
        int at = email.IndexOf('@');
        string local = at > 0 ? email[..at] : email;
        string domain = at > 0 ? email[(at + 1)..] : "";
        string[] free = { "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "live.com", "yahoo.com", "icloud.com", "proton.me", "protonmail.com", "aol.com" };
        string[] labels = domain.Split('.');
        string firstLabel = labels.Length > 0 && labels[0].Length > 0 ? labels[0] : local;
        string baseName = string.IsNullOrEmpty(domain) || Array.IndexOf(free, domain.ToLowerInvariant()) >= 0
            ? local : firstLabel;
        baseName = baseName.Trim();
        return string.IsNullOrEmpty(baseName) ? "My workspace" : char.ToUpperInvariant(baseName[0]) + baseName[1..];
    }

    /// <summary>Invariant UTC parse for timeline/report from-to; null when absent/invalid.</summary>
    internal static DateTime? ParseUtcOpt(string? s) => string.IsNullOrWhiteSpace(s)
        ? null : DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    internal static string Slugify(string s)
    {
        var slug = new string((s ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        while (slug.Contains("--")) slug = slug.Replace("--", "-");
        if (slug.Length > 40) slug = slug[..40].Trim('-');
        return slug.Length > 0 ? slug : "workspace";
    }

    /// <summary>Shared self-serve signup path: creates the tenant (with its own webhook secret and signing key)
    /// and its first owner.</summary>
    internal static async Task<TeamMember> CreateSignedUpTenantAsync(ValvoriaDbContext db, TeamService team, byte[] kek, string email, string? planKey)
    {
        string name = OrgNameFromEmail(email);
        string slug = (Slugify(name) + "-" + Guid.NewGuid().ToString("N")[..5]).ToLowerInvariant();
        var (signPub, signPrivEnc) = TenantSigning.Generate(kek);
        var t = new Tenant { Name = name, Slug = slug, Plan = planKey, WebhookSecret = NewWebhookSecret(), SigningKeyEnc = signPrivEnc, SigningPublicKey = signPub };
        db.Tenants.Add(t);
        await db.SaveChangesAsync();
        await team.CreateAsync(t.Id, name + " (owner)", "owner", email);   // first user of the tenant
        return await db.TeamMembers.IgnoreQueryFilters().FirstAsync(m => m.TenantId == t.Id && m.Role == "owner");
    }
    internal static string? ClientIpOf(HttpContext ctx)
    {
        return ctx.Connection.RemoteIpAddress?.ToString();
    }

    /// <summary>Short device line: OS, host name and "v" + app version joined by " · "; null when all are blank.</summary>
    internal static string? DeviceSummary(string? os, string? hostname, string? appVersion)
    {
        string joined = string.Join(" · ", new[] { os, hostname, string.IsNullOrWhiteSpace(appVersion) ? null : "v" + appVersion }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        return joined.Length != 0 ? joined : null;
    }

    // CORS only on the unauthenticated/public surface; everything else stays same-origin (no
    // wildcard Access-Control-Allow-Origin).
    internal static void AddPublicCors(HttpContext ctx)
    {
        var h = ctx.Response.Headers;
        h["Access-Control-Allow-Origin"] = "*";
        h["Access-Control-Allow-Methods"] = "POST, OPTIONS";
        h["Access-Control-Allow-Headers"] = "content-type";
        h["Cache-Control"] = "no-store";
    }

    /// <summary>Maps a coverage-service validation failure onto the right HTTP status (404 / 409 / 400).</summary>
    internal static IResult Problem(CoverageException e) => e.Error switch
    {
        CoverageError.LicenseNotFound => Results.NotFound(new { error = e.Message }),
        CoverageError.GrantNotFound   => Results.NotFound(new { error = e.Message }),
        CoverageError.Conflict        => Results.Conflict(new { error = e.Message }),
        _                             => Results.BadRequest(new { error = e.Message })
    };

    internal static CreditPoolView PoolView(CreditPool p, long balance) => new(p.Id.ToString(), p.LicenseId, p.Product, p.Name,
        p.Unit, p.Toppable, p.Rollover, p.ResetCadence, p.ExpiryUtc?.ToString("O"), p.LicenseExpiryInvalidates,
        p.OveragePolicy, p.LowThreshold, balance, p.CreatedAt.ToString("O"), p.BurnOrder);

    /// <summary>POST under /admin (case-insensitive) that creates an entity or writes grants, blocks, tiers
    /// or trial limits.</summary>
    internal static bool IsMutatingAdmin(PathString path, string method)
    {
        if (!HttpMethods.IsPost(method)) return false;
        string p = path.Value ?? "";
        if (!p.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase)) return false;
        if (p.Equals("/admin/licenses", StringComparison.OrdinalIgnoreCase)) return true;        // create license
        if (p.Equals("/admin/products", StringComparison.OrdinalIgnoreCase)) return true;        // create product
        if (p.Equals("/admin/credit-pools", StringComparison.OrdinalIgnoreCase)) return true;    // create credit pool
        return p.EndsWith("/grant", StringComparison.OrdinalIgnoreCase)                          // credit grant/debit
            || p.EndsWith("/blocks", StringComparison.OrdinalIgnoreCase) || p.EndsWith("/tiers", StringComparison.OrdinalIgnoreCase) || p.EndsWith("/trial", StringComparison.OrdinalIgnoreCase); // block / tier / trial-limit writes
    }
    /// <summary>Unauthenticated surface: health probes, self-license/diagnostics and the page shells.</summary>
    internal static bool IsPublicAdmin(PathString path)
    {
        string p = path.Value ?? "";
        return p.Equals("/health", StringComparison.OrdinalIgnoreCase) || p.Equals("/health/ready", StringComparison.OrdinalIgnoreCase)
            || p.Equals("/admin/self-license", StringComparison.OrdinalIgnoreCase) || p.Equals("/admin/self-diagnostics", StringComparison.OrdinalIgnoreCase)
            || p.Equals("/dashboard", StringComparison.OrdinalIgnoreCase) || p.Equals("/portal", StringComparison.OrdinalIgnoreCase)
            || p.Equals("/platform", StringComparison.OrdinalIgnoreCase) || p.Equals("/branding", StringComparison.OrdinalIgnoreCase);
    }
    internal static bool IsPortalApi(PathString path) =>
        (path.Value ?? "").StartsWith("/portal/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tri-state optional date: true with null when the field is absent/blank, false when invalid.
    /// Lets PATCH distinguish "leave it" from "set it" from "clear it".</summary>
    internal static bool TryParseOptionalUtc(string? s, out DateTime? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(s)) return true;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)) { value = d; return true; }
        return false;
    }
    internal static Dictionary<string, string> ParseEntitlementsOrEmpty(string? j) => string.IsNullOrEmpty(j)
        ? new Dictionary<string, string>()
        : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(j) ?? new Dictionary<string, string>();
    internal static CoveragePolicyInput? ParseCoveragePolicy(string? j)
    {
        if (string.IsNullOrEmpty(j)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<CoveragePolicyInput>(j); } catch { return null; }
    }
    internal static DateTime? ParseDate(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>One administrative coverage grant extending support to <paramref name="supportUntil"/>.</summary>
    internal static CoverageService.GrantInput SupportGrantInput(DateTime? supportUntil) =>
        new(null, null, supportUntil is null ? null : new[] { new DateInterval(null, new CalendarDate(supportUntil.Value.Year, supportUntil.Value.Month, supportUntil.Value.Day)) },
            null, GrantReason.Migration, "backfill");

    internal static DateTime? ParseOptionalJsonDate(string? s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    internal static async Task<bool> IsLastOwnerAsync(TeamMember m, ValvoriaDbContext db) =>
        m.Enabled && string.Equals(m.Role, "owner", StringComparison.OrdinalIgnoreCase) &&
        !await db.TeamMembers.AnyAsync(x => x.TenantId == m.TenantId && x.Id != m.Id && x.Enabled && x.Role == "owner");

    /// <summary>Terminal sign-in redirect to /dashboard#kr_error=… — the dashboard reads the fragment
    /// and surfaces a friendly inline banner.</summary>
    internal static IResult DashboardError(string msg) =>
        Results.Redirect("/dashboard#kr_error=" + Uri.EscapeDataString(msg), permanent: false);

    /// <summary>One /platform/plans row, with the self-serve Lemon Squeezy variant ids only when
    /// <paramref name="includeVariants"/> is set.</summary>
    internal static object PlanCardRow(Plan p, bool includeVariants) => new
    {
        key = p.Key, name = p.Name, currency = p.Currency,
        priceMonthly = p.PriceMonthly, priceAnnual = p.PriceAnnual,
        maxActiveLicenses = p.MaxActiveLicenses, maxActiveDevices = p.MaxActiveDevices,
        maxProducts = p.MaxProducts, coreTypesOnly = p.CoreTypesOnly, sso = p.Sso, sla = p.Sla, whiteLabel = p.WhiteLabel,
        eventWebhooksEnabled = p.EventWebhooksEnabled,
        usageHistoryRetentionDays = p.UsageHistoryRetentionDays,
        maxCreditBlockAmount = p.MaxCreditBlockAmount, creditBlockSyncIntervalHours = p.CreditBlockSyncIntervalHours,
        selfServe = p.SelfServe,
        isPublic = p.IsPublic, highlight = p.Highlight, tagline = p.Tagline, limitLabel = p.LimitLabel,
        features = !string.IsNullOrEmpty(p.FeaturesJson)
            ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(p.FeaturesJson) ?? new List<string>() : new List<string>(),
        lsVariantMonthly = includeVariants ? p.LsVariantMonthly : null, lsVariantAnnual = includeVariants ? p.LsVariantAnnual : null,
        sortOrder = p.SortOrder };

    /// <summary>Mirrors a stored license into the wire license document.</summary>
    internal static LicenseDocument ToWireLicense(License l)
    {
        Dictionary<string, string>? ent = null;
        if (!string.IsNullOrEmpty(l.EntitlementsJson))
        {
            try { ent = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(l.EntitlementsJson); }
            catch { /* corrupt entitlements JSON — ignore */ }
        }
        return new LicenseDocument
        {
            Licensee = l.Licensee, ExpiryUtc = l.ExpiryUtc?.ToUniversalTime().ToString("O"), Tier = l.Tier,
            Trial = l.Trial, Product = l.Product, LicenseId = l.Id, Entitlements = ent
        };
    }

}
