/*
 * Serves the admin HTTP handlers for a single license: its transfer history, its signed license
 * file, its coverage grants and mode, a signed coverage block, renewal and seat release, plus the
 * audit log query. Every handler first calls RequireCapabilityAsync and returns its denial result
 * when one is given; otherwise the returned caller identity supplies the tenant and the audit
 * actor. Most handlers then confirm the license id exists and answer 404 before doing any work.
 * Coverage handlers create a CoverageService over the request's ValvoriaDbContext and catch
 * CoverageException. Changes are written to the audit log only after the service call succeeds,
 * and most write handlers re-read the state for their response.
 */
using System.Globalization;
using Valvoria.Coverage;
using Valvoria.IssuingService.Coverage;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using static Program;

namespace Valvoria.IssuingService;


/// <summary>Transfer-history row.</summary>
public sealed record TransferView(string Id, string LicenseId, string? FromLicensee, string ToLicensee,
    string Actor, string Note, string At);

/// <summary>Admin endpoints for licenses, their coverage and the audit log.</summary>
public static partial class Endpoints
{
    /// <summary>
    /// Returns the history mapped to TransferView rows, with each timestamp in round-trip "O"
    /// format under the invariant culture so clients can parse it whatever the server locale.
    /// </summary>
    internal static async Task<IResult> GetLicenseTransfersAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db,
        string id, TransferService svc)
    {
        // The caller identity is discarded because reading history is not audited.
        var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        // The existence check is separate so that an unknown id gets a 404, while a real license
        // with no transfers gets a 200 with an empty list.
        if (!await db.Licenses.AnyAsync(l => l.Id == id))
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        var rows = await svc.HistoryAsync(id);
        return Results.Ok(rows.Select(t => new TransferView(
            t.Id.ToString(), t.LicenseId, t.FromLicensee, t.ToLicensee, t.Actor, t.Note,
            t.At.ToString("O", System.Globalization.CultureInfo.InvariantCulture))));
    }

    /// <summary>The license's signed license file; 503 when no signing key is configured.</summary>
    internal static async Task<IResult> GetLicenseFileAsync(HttpContext ctx, TeamService team, AuditService audit,
        ValvoriaDbContext db, string id)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        if (await db.Licenses.FirstOrDefaultAsync(x => x.Id == id) is not { } l)
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        // The key is looked up by the license's own tenant and product, not by the caller's
        // tenant.
        var key = await ResolveSigningKeyAsync(l.TenantId, l.Product, db);
        // A null or empty key ends the request with a 503 problem response, before anything is
        // signed or audited.
        if (string.IsNullOrEmpty(key))
            return Results.Problem(Resources.UiMessages.Get("err.fileUnavailable"), statusCode: 503);
        var signed = Valvoria.Signing.LicenseSigner.Sign(ToWireLicense(l), key);
        // The fetch is audited with no detail, and only after signing succeeds.
        await audit.RecordAsync(who, "license.file", id, null, true);
        // The signed document is already JSON, so it is returned as raw content rather than
        // serialized again.
        return Results.Content(signed.ToJson(), "application/json");
    }

    /// <summary>The license's coverage state.</summary>
    internal static async Task<IResult> GetCoverageAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db,
        string id)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        if (!await db.Licenses.AnyAsync(l => l.Id == id))
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        // Reads are scoped to the caller's tenant, taken from the identity returned by the
        // capability check.
        var svc = new CoverageService(db);
        var view = await svc.ReadAsync(who.TenantId, id);
        return Results.Ok(CoverageApi.MapState(view));
    }

    /// <summary>Grant cover on a license.</summary>
    internal static async Task<IResult> GrantCoverageAsync(HttpContext ctx, TeamService team, AuditService audit,
        ValvoriaDbContext db, string id, CoverageGrantRequest req)
    {
        // Changing coverage needs Manage, while reading it needs only Read.
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        if (!await db.Licenses.AnyAsync(l => l.Id == id))
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        var svc = new CoverageService(db);
        try
        {
            // CoverageApi parses the raw dates and reason strings before the grant reaches the
            // service.
            await svc.AppendGrantAsync(who.TenantId, id, new CoverageService.GrantInput(
                req.MinVersion, req.MaxExclVersion, CoverageApi.ParseDates(req.Dates),
                req.Channel, CoverageApi.ParseReason(req.Reason), req.SourceRef));
            // The audit detail is the request's source reference; it is written only if the append
            // did not throw.
            await audit.RecordAsync(who, "coverage.grant", id, req.SourceRef, true);
            // The response re-reads the coverage state after the change, so the client sees the
            // result as the service computes it.
            return Results.Ok(CoverageApi.MapState(await svc.ReadAsync(who.TenantId, id)));
        }
        catch (CoverageException ex)
        {
            // On a CoverageException no audit entry is written, and the exception is passed to
            // Problem to build the error response.
            return Problem(ex);
        }
    }

    /// <summary>Revoke a grant; the grant id must be a GUID.</summary>
    internal static async Task<IResult> RevokeCoverageAsync(HttpContext ctx, TeamService team, AuditService audit,
        ValvoriaDbContext db, string id, CoverageRevokeRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        // The grant id is checked before the license lookup, so a malformed id gets a 400 even
        // when the license does not exist.
        if (!Guid.TryParse(req.GrantId, out var gid))
            return Results.BadRequest(new { message = "grantId must be a GUID" });
        if (!await db.Licenses.AnyAsync(l => l.Id == id))
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        var svc = new CoverageService(db);
        try
        {
            await svc.RevokeAsync(who.TenantId, id, gid, req.SourceRef);
            // The audit detail is the grant id exactly as the client sent it.
            await audit.RecordAsync(who, "coverage.revoke", id, req.GrantId, true);
            return Results.Ok(CoverageApi.MapState(await svc.ReadAsync(who.TenantId, id)));
        }
        catch (CoverageException ex)
        {
            return Problem(ex);
        }
    }

    /// <summary>Set the license's coverage mode.</summary>
    internal static async Task<IResult> SetCoverageModeAsync(HttpContext ctx, TeamService team, AuditService audit,
        ValvoriaDbContext db, string id, CoverageModeRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        // Only "unenforced", in any letter case, selects Unenforced; anything else, including null
        // or a typo such as "off", selects Enforced. The audit still records the raw text.
        var mode = string.Equals(req.Mode, "unenforced", StringComparison.OrdinalIgnoreCase)
            ? CoverageMode.Unenforced : CoverageMode.Enforced;
        if (!await db.Licenses.AnyAsync(l => l.Id == id))
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        var svc = new CoverageService(db);
        try
        {
            await svc.SetModeAsync(who.TenantId, id, mode);
            await audit.RecordAsync(who, "coverage.mode", id, req.Mode, true);
            return Results.Ok(CoverageApi.MapState(await svc.ReadAsync(who.TenantId, id)));
        }
        catch (CoverageException ex)
        {
            return Problem(ex);
        }
    }

    /// <summary>Apply a preset; it is expanded into ordinary grants.</summary>
    internal static async Task<IResult> ApplyCoveragePresetAsync(HttpContext ctx, TeamService team, AuditService audit,
        ValvoriaDbContext db, string id, CoveragePresetRequest req)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        // Names match case-insensitively, and Enum.TryParse also accepts numeric strings, so "1"
        // parses as well.
        if (!Enum.TryParse<CoveragePreset>(req.Preset, true, out var preset))
            return Results.BadRequest(new { message = $"unknown preset '{req.Preset}'" });
        if (!await db.Licenses.AnyAsync(l => l.Id == id))
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        var policy = new CoveragePolicy(preset, req.Major, req.PeriodMonths, req.Channel);
        IReadOnlyList<CoverageService.GrantInput> grants;
        // Preset dates are expanded relative to the current UTC time; an ArgumentException from
        // the expansion becomes a 400 carrying its message.
        try { grants = CoveragePresets.Expand(policy, DateTime.UtcNow); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        var presetSvc = new CoverageService(db);
        try
        {
            // Each expanded grant goes through the same append path as a single grant. The loop
            // stops at the first CoverageException, and then no preset audit entry is written.
            foreach (var g in grants)
                await presetSvc.AppendGrantAsync(who.TenantId, id, g);
            await audit.RecordAsync(who, "coverage.preset", id, req.Preset, true);
            return Results.Ok(CoverageApi.MapState(await presetSvc.ReadAsync(who.TenantId, id)));
        }
        catch (CoverageException ex)
        {
            return Problem(ex);
        }
    }

    /// <summary>Issue a signed coverage block for a license.</summary>
    internal static async Task<IResult> GetCoverageBlockAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db,
        string id)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        if (await db.Licenses.FirstOrDefaultAsync(l => l.Id == id) is not { } license)
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        // Unlike the license file handler, the key is resolved by the caller's tenant together
        // with the license's product. A missing key gives a plain JSON 503 rather than a problem
        // response.
        var key = await ResolveSigningKeyAsync(who.TenantId, license.Product, db);
        if (string.IsNullOrEmpty(key))
            return Results.Json(new { message = "no signing key configured for this product" }, statusCode: 503);
        var svc = new CoverageService(db);
        try
        {
            // The block is issued against the current UTC time and returned wrapped as { block }.
            var block = await svc.IssueBlockAsync(who.TenantId, id, license.Product, key, DateTime.UtcNow, false);
            return Results.Ok(new { block });
        }
        catch (CoverageException ex)
        {
            return Problem(ex);
        }
    }

    /// <summary>Renew a license: new expiry or added months, and optionally a new seat count.</summary>
    internal static async Task<IResult> RenewLicenseAsync(HttpContext ctx, TeamService team, AuditService audit,
        ValvoriaDbContext db, string id, RenewRequest req, CreditService credits)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Manage, team, db);
        if (denied is not null) return denied;
        if (await db.Licenses.FirstOrDefaultAsync(l => l.Id == id) is not { } license)
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        string? detail = null;
        // An explicit expiry takes precedence, so AddMonths is ignored whenever ExpiryUtc is
        // non-empty.
        if (!string.IsNullOrEmpty(req.ExpiryUtc))
        {
            // A value with no offset is taken as UTC, and one with an offset is converted to UTC;
            // for example, "2030-01-01T00:00:00+02:00" becomes 2029-12-31T22:00Z.
            if (!DateTime.TryParse(req.ExpiryUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiry))
                return Results.BadRequest(new { message = Resources.UiMessages.Get("err.expiryInvalid") });
            license.ExpiryUtc = expiry;
            detail = "expiry=" + expiry.ToString("O");
        }
        else if (req.AddMonths is > 0)
        {
            // Renewal extends from the current expiry if it is still in the future, otherwise from
            // now. For example, an expiry 10 days ahead plus 12 months gives 12 months after that
            // expiry, while a missing or past expiry gives now plus 12 months. AddMonths clamps
            // month ends, so Jan 31 plus 1 month gives the last day of February.
            var start = license.ExpiryUtc is { } current && current > DateTime.UtcNow ? current : DateTime.UtcNow;
            license.ExpiryUtc = start.AddMonths(req.AddMonths.Value);
            detail = "expiry=" + license.ExpiryUtc.Value.ToString("O");
        }
        // A seat count of zero or null leaves seats unchanged. With both fields set, the detail
        // reads like "expiry=…, seats=5"; with neither, the detail stays null but the save and the
        // audit still happen.
        if (req.Seats is > 0)
        {
            license.Seats = req.Seats.Value;
            detail = (detail == null ? "" : detail + ", ") + "seats=" + req.Seats.Value.ToString();
        }
        // Changes are saved before the audit entry and before the tier allowance runs on the
        // updated license.
        await db.SaveChangesAsync();
        await audit.RecordAsync(who, "license.renew", id, detail, true);
        await ApplyTierAllowanceAsync(license, credits, db, DateTime.UtcNow, true);
        // The activation count is included in the admin view of the renewed license.
        var activations = await db.Activations.CountAsync(a => a.LicenseId == id);
        return Results.Ok(LicenseAdminView(license, activations));
    }

    /// <summary>Free the seat a machine holds on a license.</summary>
    internal static async Task<IResult> FreeSeatAsync(HttpContext ctx, TeamService team, AuditService audit,
        ValvoriaDbContext db, string id, AdminFreeSeatRequest req, ActivationService svc)
    {
        var (denied, who) = await RequireCapabilityAsync(ctx, Capability.Write, team, db);
        if (denied is not null) return denied;
        if (await db.Licenses.FirstOrDefaultAsync(l => l.Id == id) is not { } license)
            return Results.NotFound(new { message = Resources.UiMessages.Format("err.licenseNotFound", id) });
        // The machine id is checked after the license lookup, so an unknown license gets a 404
        // before a blank machine id gets a 400.
        if (string.IsNullOrWhiteSpace(req.MachineId))
            return Results.BadRequest(new { message = Resources.UiMessages.Get("err.machineIdRequired") });
        var status = await svc.FreeSeatAsync(id, req.MachineId, license.Product);
        // The audit entry is written with success true whatever status the service returned.
        await audit.RecordAsync(who, "license.free-seat", id, req.MachineId, true);
        return Results.Ok(new { status, licenseId = id, machineId = req.MachineId });
    }

    /// <summary>Filtered, paged audit log.</summary>
    internal static async Task<IResult> GetAuditAsync(HttpContext ctx, TeamService team, AuditService audit,
        ValvoriaDbContext db, int? limit, string? target, string? actor, string? action, string? q,
        string? from, string? to, int? offset)
    {
        var (denied, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (denied is not null) return denied;
        // Each bad bound gets its own 400 that names the parameter at fault.
        if (!TryParseOptionalUtc(from, out var fromUtc))
            return Results.BadRequest(new { message = "from is not a valid timestamp." });
        if (!TryParseOptionalUtc(to, out var toUtc))
            return Results.BadRequest(new { message = "to is not a valid timestamp." });
        // An absent limit defaults to 200 and an absent offset to 0; supplied values are passed on
        // unchanged.
        var rows = await audit.ListAsync(target, limit ?? 200, actor, action, q, fromUtc, toUtc, offset ?? 0);
        return Results.Ok(rows);
    }
}
