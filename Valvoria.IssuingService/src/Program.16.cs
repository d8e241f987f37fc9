/*
 * Configures an ASP.NET Core host for a license-issuing service. It chooses a signing key from
 * configuration or from a key file in a data directory. It registers that signer, and a revocation
 * list signed at startup with no entries, as singletons, and adds per-client-IP rate limit
 * policies. Two handlers follow: one issues self-service trial licenses to work emails and reuses
 * an open trial for the same contact, and one lists credit events for authorized readers, filtered
 * by delivery status.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using System.Security.Claims;
using Microsoft.AspNetCore.Localization;

var builder = WebApplication.CreateBuilder(args);

// When KR_SEED is set, the key comes from its base64url value and no key file is touched;
// otherwise the key is loaded from, or created in, the data directory.
var seedValue = builder.Configuration["KR_SEED"];
Valvoria.ValvoriaSigner signer;
if (!string.IsNullOrWhiteSpace(seedValue))
    signer = new Valvoria.ValvoriaSigner(Valvoria.Base64Url.Decode(seedValue), Valvoria.Base64Url.Decode(builder.Configuration["Kr:Kid"] ?? "dev-root-2026"));
else
{
    var dataDir = builder.Configuration["KR_DATA_DIR"] ?? "/data";
    // The directory must exist before the key file inside it can be created; the call does nothing
    // if it already exists.
    Directory.CreateDirectory(dataDir);
    signer = new Valvoria.ValvoriaSigner(
        Valvoria.ServiceKeyStore.LoadOrCreate(Path.Combine(dataDir, "signing_key.bin")),
        Valvoria.Base64Url.Decode(builder.Configuration["Kr:Kid"] ?? "dev-root-2026"));
    Console.WriteLine($"Signing key loaded from {Path.Combine(dataDir, "signing_key.bin")} (persists across restarts).");
}
builder.Services.AddSingleton(new ServiceKeys(signer, signer.PublicKey));
// The revocation list begins with no entries and is signed by the same signer that issues
// licenses.
builder.Services.AddSingleton(new CrlHolder(Valvoria.Revocation.SignCrl([], signer)));
builder.Services.AddSingleton(new SignerSlot(signer));

builder.Services.AddSingleton<SelfLicenseHolder>();
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddHttpClient("healthcheck");

// Missing, non-numeric, zero or negative settings fall back to 60 and 240 requests per minute.
var rlPermitPerMinute = int.TryParse(builder.Configuration["KR_RATELIMIT_PER_MIN"], out var rlN) && rlN > 0 ? rlN : 60;
var readPermitPerMinute = int.TryParse(builder.Configuration["KR_READ_RATELIMIT_PER_MIN"], out var rlR) && rlR > 0 ? rlR : 240;
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each remote IP gets its own window; requests with no remote address all share one "unknown"
    // bucket.
    Func<HttpContext, string> partition = http =>
        http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    o.AddPolicy("verify", http => RateLimitPartition.GetFixedWindowLimiter(partition(http),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = rlPermitPerMinute, Window = TimeSpan.FromMinutes(1) }));
    // Creation gets a fifth of the verify budget, but at least one: 60 gives 12, and 4 gives 0,
    // which is raised to 1.
    o.AddPolicy("create", http => RateLimitPartition.GetFixedWindowLimiter(partition(http),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = Math.Max(1, rlPermitPerMinute / 5), Window = TimeSpan.FromMinutes(1) }));
    o.AddPolicy("read", http => RateLimitPartition.GetFixedWindowLimiter(partition(http),
        _ => new FixedWindowRateLimiterOptions { PermitLimit = readPermitPerMinute, Window = TimeSpan.FromMinutes(1) }));
});

async Task<IResult> StartTrial(TrialRequest req, HttpContext ctx, BrandConfig brand, ValvoriaDbContext db, NotificationService notify)
{
    PrepareResponse(ctx);
    // Every failure response carries this hint, chosen in this order: sales email, then support
    // email, then support URL, then a generic message.
    var trialContact = !string.IsNullOrWhiteSpace(brand.SalesEmail) ? "Need a hand or a trial another way? Contact sales: " + brand.SalesEmail
        : !string.IsNullOrWhiteSpace(brand.SupportEmail) ? "Need help? Contact support: " + brand.SupportEmail
        : !string.IsNullOrWhiteSpace(brand.SupportUrl) ? "Need help? " + brand.SupportUrl
        : "Contact the vendor who provided this software to request access.";
    IResult Fail(int status, string error) => Results.Json(new { error, contact = trialContact }, statusCode: status);

    if (string.IsNullOrWhiteSpace(req.Product) || string.IsNullOrWhiteSpace(req.Email))
        return Fail(400, "product and email are required");
    var rawEmail = req.Email.Trim().ToLowerInvariant();
    // A loose shape check: "x@y" fails because it has no dot.
    if (rawEmail.Length < 3 || !rawEmail.Contains('@') || !rawEmail.Contains('.'))
        return Fail(400, "a valid email is required");
    // The domain for the personal-provider check is taken after the last '@' of the canonical
    // form.
    var email = EmailIdentity.Canonical(rawEmail);
    var domain = email.Substring(email.LastIndexOf('@') + 1);
    if (FreeEmailDomains.Contains(domain))
        return Fail(400, "please use your work email — personal email providers aren't accepted for trials");
    var slug = req.Product.Trim().ToLowerInvariant();

    // Global query filters are bypassed so the slug is searched across all tenants unless the
    // request names one.
    var matches = await db.Products.IgnoreQueryFilters()
        .Where(p => p.Slug == slug && (req.Tenant == null || p.TenantId == req.Tenant))
        .ToListAsync();
    if (matches.Count == 0)
        return Fail(404, "unknown product");
    if (matches.Count > 1)
        return Fail(400, "product exists in multiple tenants; specify tenant");
    var product = matches[0];
    // A TrialDays value of zero or less turns trials off for the product.
    if (product.TrialDays <= 0)
        return Fail(403, "trials are not enabled for this product");

    // Both the canonical and raw email are matched, so either stored form finds the trial. Expiry
    // is not checked, so an unrevoked trial is returned as it is.
    var existing = await db.Licenses.IgnoreQueryFilters()
        .FirstOrDefaultAsync(l => l.TenantId == product.TenantId && l.Product == slug
            && (l.ContactEmail == email || l.ContactEmail == rawEmail) && l.Trial && !l.Revoked);
    var created = false;
    License license;
    if (existing != null)
        license = existing;
    else
    {
        license = new License
        {
            Id = "LIC-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(10)),
            TenantId = product.TenantId,
            Product = slug,
            Licensee = string.IsNullOrWhiteSpace(req.Company) ? email : req.Company.Trim(),
            Tier = string.IsNullOrWhiteSpace(product.TrialTier) ? "pro" : product.TrialTier,
            Seats = product.TrialSeats > 0 ? product.TrialSeats : 1,
            ExpiryUtc = DateTime.UtcNow.AddDays(product.TrialDays),
            Trial = true,
            ContactEmail = email,
            Notes = $"Self-service {product.TrialDays}-day trial.",
            CreatedAt = DateTime.UtcNow,
        };
        db.Licenses.Add(license);
        await db.SaveChangesAsync();
        created = true;
    }

    var emailed = false;
    // Only a newly created trial sends an email. A send failure is swallowed and shows up as
    // emailed=false, while the saved license remains.
    if (created)
    {
        try
        {
            await notify.SendTrialAsync(email, product.Name, product.Slug, license.Id, license.Tier, product.TrialDays, license.ExpiryUtc, false);
            emailed = true;
        }
        catch
        {
        }
    }

    // The created flag tells the caller whether an earlier trial was reused.
    return Results.Ok(new
    {
        ok = true,
        product = slug,
        trial = true,
        emailed,
        expiresUtc = license.ExpiryUtc?.ToString("O"),
        trialDays = product.TrialDays,
        created,
    });
}

async Task<IResult> ListCreditEvents(HttpContext ctx, TeamService team, ValvoriaDbContext db, int? limit, string? status)
{
    // Authorization runs before any query and returns its own denial result.
    var (denied, _) = await Authorize(ctx, Capability.Read, team, db);
    if (denied != null)
        return denied;
    // Null, zero or negative limits give 50, and larger ones are capped: 1000 becomes 500.
    var take = limit is > 0 ? Math.Min(limit.Value, 500) : 50;
    var query = db.CreditEvents.AsQueryable();
    // The threshold of 6 attempts here must match the one used for the status field below, or a
    // filtered event could report a different status.
    switch ((status ?? "").Trim().ToLowerInvariant())
    {
        case "":
            break;
        case "delivered":
            query = query.Where(e => e.DeliveredUtc != null);
            break;
        case "failed":
            query = query.Where(e => e.DeliveredUtc == null && e.Attempts >= 6);
            break;
        case "pending":
            query = query.Where(e => e.DeliveredUtc == null && e.Attempts < 6);
            break;
        default:
            return Results.BadRequest(new { error = "status must be pending, delivered, or failed." });
    }
    // Newest events come first, and only the first take rows are loaded.
    var events = await query.OrderByDescending(e => e.At).Take(take).ToListAsync();
    return Results.Ok(new
    {
        events = events.Select(e => new
        {
            id = e.Id.ToString(),
            @event = WebhookDeliveryRunner.EventName(e.Type),
            licenseId = e.LicenseId,
            poolId = e.PoolId.ToString(),
            at = e.At.ToString("O"),
            deliveredUtc = e.DeliveredUtc?.ToString("O"),
            attempts = e.Attempts,
            nextAttemptUtc = e.NextAttemptUtc?.ToString("O"),
            lastError = e.LastError,
            status = e.DeliveredUtc != null ? "delivered" : e.Attempts >= 6 ? "failed" : "pending",
        }),
    });
}
