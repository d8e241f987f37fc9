/*
 * Administrative endpoints for the running instance: a diagnostics snapshot, an update check,
 * product feedback forwarding, and backup, export and move of the built-in database. Each handler
 * first calls RequireCapabilityAsync and returns its denial unchanged. Read is enough for
 * diagnostics, update checks, feedback and move status. Backup, export and move require Own. The
 * database handlers share static state (fileCfg, embeddedPg, dataRoot) and refuse with 400 unless
 * the instance runs on the embedded database. A move is started through DatabaseMigrationService
 * and then polled through its StatusView. Calls to outside services are skipped when outboundGate
 * reports blocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Valvoria.IssuingService;
using Valvoria.IssuingService.Data;
using Valvoria.IssuingService.Feedback;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;
using Valvoria.IssuingService.Updates;

public partial class Program
{
    // Instance status: database, license phase, feature flags, alerting.
    static async Task<IResult> GetSelfDiagnosticsAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, SelfLicenseHolder self, SmtpOptions globalSmtp, AlertService alerts)
    {
        var (deny, who) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (deny != null) return deny;

        var now = DateTime.UtcNow;
        var license = self.State;
        string? dbError = null;
        bool dbOk;
        // A connection failure becomes dbOk = false. Only the exception's type name is kept in
        // dbError, so the response carries no message text.
        try { dbOk = await db.Database.CanConnectAsync(); }
        catch (Exception ex) { dbOk = false; dbError = ex.GetType().Name; }
        var pendingMigrations = 0;
        // Pending migrations are counted only for relational providers, and any error is
        // swallowed. A reported 0 therefore does not prove that nothing is pending.
        if (db.Database.IsRelational())
        {
            try { pendingMigrations = (await db.Database.GetPendingMigrationsAsync()).Count(); }
            catch { }
        }

        // Without a database only the deployment's SMTP is known and nothing is counted.
        var smtpConfigured = !string.IsNullOrWhiteSpace(globalSmtp.Host);
        int rulesEnabled = 0, errors24h = 0;
        if (dbOk)
        {
            var tenantSmtp = await db.AlertSmtpConfigs.FirstOrDefaultAsync(c => c.TenantId == who!.TenantId);
            // The |= means a deployment-level SMTP host keeps this true. A tenant config can only
            // add to it, and only when it is enabled and has a non-blank host.
            smtpConfigured |= tenantSmtp != null && tenantSmtp.Enabled && !string.IsNullOrWhiteSpace(tenantSmtp.Host);
            rulesEnabled = await db.AlertRules.CountAsync(r => r.Enabled);
            // The 24-hour window is measured from now, captured once at the start, so every figure
            // in the response refers to the same instant.
            errors24h = await db.AlertLogs.CountAsync(l => l.Event == "system.error" && l.SentUtc >= now.AddHours(-24));
        }
        else await RaiseDbErrorAsync(alerts);

        DateTime? startedUtc = null;
        // Reading the process start time can throw on some hosts. In that case startedUtc stays
        // null and uptimeSeconds is reported as null instead of failing the request.
        try { startedUtc = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
        catch { }

        return Results.Ok(new
        {
            now = now.ToString("O"),
            version = appVersion,
            uptimeSeconds = startedUtc.HasValue ? (long)(now - startedUtc.Value).TotalSeconds : (long?)null,
            database = new { ok = dbOk, error = dbError, pendingMigrations },
            license = new { status = license.Status.ToString().ToLowerInvariant(), phase = license.Phase(now), isTrial = license.IsTrial, daysUntilExpiry = license.DaysUntilExpiry(now), runtimeBlocked = license.RuntimeBlocked(now) },
            features = new { operatorMode, feature1 = license.HasFeature("feature-1"), feature2 = license.HasFeature("feature-2"), feature3 = license.HasFeature("feature-3") },
            smtpConfigured,
            alerts = new { rulesEnabled, errors24h },
        });
    }

    static async Task<IResult> CheckForUpdatesAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, UpdateChecker updates)
    {
        var (deny, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (deny != null) return deny;
        // The disabled setting is checked before the outbound gate and answers 403 with disabled =
        // true. A blocked gate instead answers 200 in the same shape as an unreachable check.
        if (updateCheckDisabled)
            return Results.Json(new { disabled = true, current = appVersion, message = UiMessages.Get("err.updateCheckDisabled") }, statusCode: 403);
        if (outboundGate.IsBlocked) return Results.Ok(new { current = appVersion, reachable = false, message = UiMessages.Get("err.updateUnreachable") });
        // The request's abort token is passed on, so a client that disconnects cancels the
        // outbound check.
        var r = await updates.CheckAsync(appVersion, ctx.RequestAborted);
        if (!r.Reachable) return Results.Ok(new { current = r.Current, reachable = false, message = UiMessages.Get("err.updateUnreachable") });
        return Results.Ok(new { current = r.Current, latest = r.Latest, updateAvailable = r.UpdateAvailable, notes = r.Notes, url = r.Url, reachable = true });
    }

    // Product feedback, forwarded unless outbound traffic is blocked.
    static async Task<IResult> SendFeedbackAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, FeedbackSender feedback, FeedbackRequest? req)
    {
        var (deny, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (deny != null) return deny;
        // A null body or a null or blank message all become an empty string and are rejected with
        // 400.
        var message = (req?.Message ?? "").Trim();
        if (message.Length == 0) return Results.BadRequest(new { message = UiMessages.Get("err.feedbackMessageRequired") });
        // Longer messages are cut, not rejected. A 9,000-character message is forwarded as its
        // first 8,000 characters.
        if (message.Length > 8000) message = message[..8000];
        var payload = new FeedbackPayload
        {
            Product = "valvoria-self-hosted",
            Version = appVersion,
            Os = FeedbackSender.CoarseOs(),
            Message = message,
            Email = string.IsNullOrWhiteSpace(req!.Email) ? null : req.Email.Trim(),
            Category = FeedbackSender.NormalizeCategory(req.Category),
        };
        // While the gate is blocked, nothing is sent and the result counts as not forwarded.
        var result = outboundGate.IsBlocked
            ? new FeedbackResult(false)
            : await feedback.SendAsync(payload, ctx.RequestAborted);
        // When not forwarded, the reply is still 200 but ok is false, and it echoes the product,
        // version and coarse OS from the payload.
        return result.Forwarded
            ? Results.Ok(new { ok = true })
            : Results.Ok(new { ok = false, product = payload.Product, version = payload.Version, os = payload.Os, message = UiMessages.Get("err.feedbackUnreachable") });
    }

    static async Task<IResult> BackupDatabaseAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig)
    {
        var (deny, _) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
        if (deny != null) return deny;
        // Backup reports the server-side path of the file produced by mig.Backup. Any exception
        // becomes a 500 problem that includes the exception message.
        if (!fileCfg.IsEmbedded || embeddedPg == null) return Results.BadRequest(new { message = "Back up now applies only to the built-in database." });
        try { var path = mig.Backup(embeddedPg, fileCfg, dataRoot); return Results.Ok(new { ok = true, path }); }
        catch (Exception ex) { return Results.Problem("Backup failed: " + ex.Message, statusCode: 500); }
    }

    static async Task<IResult> ExportDatabaseAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig)
    {
        var (deny, _) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
        if (deny != null) return deny;
        if (!fileCfg.IsEmbedded || embeddedPg == null) return Results.BadRequest(new { message = "Export applies only to the built-in database." });
        // Export calls the same Backup routine, so each export creates a new backup file and
        // streams it back as a download named after that file.
        try { var path = mig.Backup(embeddedPg, fileCfg, dataRoot); return Results.File(path, "application/octet-stream", Path.GetFileName(path)); }
        catch (Exception ex) { return Results.Problem("Export failed: " + ex.Message, statusCode: 500); }
    }

    static async Task<IResult> MoveDatabaseAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig, ILogger<Program> log)
    {
        var (deny, _) = await RequireCapabilityAsync(ctx, Capability.Own, team, db);
        if (deny != null) return deny;
        if (!fileCfg.IsEmbedded || embeddedPg == null) return Results.BadRequest(new { message = "This instance isn't on the built-in database." });
        // The body is read as a flat string dictionary, and the target connection string is its
        // "db" entry after trimming. A missing body, missing key or blank value gives 400.
        var body = await ctx.Request.ReadFromJsonAsync<Dictionary<string, string>>();
        var targetConnString = body != null && body.TryGetValue("db", out var v) ? v?.Trim() : null;
        if (string.IsNullOrWhiteSpace(targetConnString)) return Results.BadRequest(new { message = "Provide the target PostgreSQL connection string." });
        // TryStartMove receives the database probe and a callback that calls
        // Restarter.RestartIntoNormalMode; when each one runs is up to the migration service. A
        // false result means a move is already running and maps to 409.
        bool started = mig.TryStartMove(embeddedPg, fileCfg, dataRoot, kek, targetConnString!, SetupHost.ProbeDatabaseAsync, () => Restarter.RestartIntoNormalMode(log));
        if (!started) return Results.Conflict(new { message = "A move is already in progress." });
        // The reply is 202 with the status endpoint as its location and the status view at the
        // moment of starting.
        return Results.Accepted("/admin/database/move/status", mig.StatusView());
    }

    static async Task<IResult> GetDatabaseMoveStatusAsync(HttpContext ctx, TeamService team, ValvoriaDbContext db, DatabaseMigrationService mig)
    {
        var (deny, _) = await RequireCapabilityAsync(ctx, Capability.Read, team, db);
        if (deny != null) return deny;
        return Results.Ok(mig.StatusView());
    }
}
