using System;
using System.Globalization;
using Valvoria.Crypto;
using Valvoria.Entitlements;
using Valvoria.Licensing;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// The effective licence state of this Valvoria *instance*, evaluated from
/// <c>VALVORIA_SELF_LICENSE</c> (the raw <c>.kl</c>) and the baked verification public key.
/// </summary>
/// <remarks>
/// A valid <c>.kl</c> gives its entitlements; with <b>no</b> licence configured the instance runs as the
/// free <b>Community Edition</b>; a <b>trial</b> key is full access until it expires; an expired paid
/// licence enters a <b>read-only grace</b> (15 days by default); an unparseable or unverifiable
/// <c>.kl</c> is <see cref="SelfLicenseStatus.Invalid"/>. Without a verification key enforcement is off.
/// </remarks>
public sealed class SelfLicenseState
{
    /// <summary>Max active licenses per tenant on the free <b>Community Edition</b>.</summary>
    public const long CommunityMaxActiveLicenses = 100;

    /// <summary>Max distinct products per tenant on the free <b>Community Edition</b> — a SINGLE product only.</summary>
    public const int CommunityMaxProducts = 1;
    /// <summary>The resolved state.</summary>
    public SelfLicenseStatus Status { get; init; }

    /// <summary>Licensee to display; <c>null</c> when unlicensed.</summary>
    public string? Licensee { get; init; }

    /// <summary><c>enterprise</c> / <c>pro</c>; <c>null</c> when unlicensed.</summary>
    public string? Edition { get; init; }

    /// <summary>True for a <c>trial</c> key (full access, time-limited) — not subject to the commercial grace period.</summary>
    public bool IsTrial { get; init; }

    /// <summary>When the licence expires (<c>null</c> = perpetual or unconfigured).</summary>
    public DateTime? ExpiryUtc { get; init; }

    /// <summary>End of the post-expiry grace (<c>null</c> when not expired).</summary>
    public DateTime? GraceUntilUtc { get; init; }

    /// <summary>The licence's max-active-licenses limit (<c>null</c> = unlimited).</summary>
    public long? MaxActiveLicenses { get; init; }

    /// <summary>The licence's max-products limit (<c>null</c> = unlimited).</summary>
    public int? MaxProducts { get; init; }

    /// <summary>True once an instant trial has run out.</summary>
    private bool InstantTrialExpiredFlag { get; init; }

    /// <summary>Effective entitlement set (may be empty); drives <see cref="HasFeature(string, DateTime)"/>.</summary>
    private EntitlementSet Entitlements { get; init; } = EntitlementSet.Empty;

    /// <summary>True when a licence is in force (active).</summary>
    public bool IsLicensed => Status == SelfLicenseStatus.Valid;

    /// <summary>True when enforcement is active — i.e. this instance is gated. False (Unconfigured)
    /// means a non-enforcing build.</summary>
    public bool Enforced => Status != SelfLicenseStatus.Unconfigured;

    /// <summary>True when this instance is on the Community Edition floor <b>now</b>: unconfigured, no
    /// licence, an expired instant trial, or an expired licence that is a trial or past its grace.</summary>
    /// <param name="nowUtc">What "now" means for expiry/grace (injectable for tests). UTC.</param>
    public bool IsCommunityNow(DateTime nowUtc)
    {
        return Status switch
        {
            SelfLicenseStatus.Unconfigured => true, // <-- non-enforcing build
            SelfLicenseStatus.Missing => true, // <-- no licence entered: the free Community Edition
            SelfLicenseStatus.InstantTrial => InstantTrialExpiredFlag, // <-- the 3-day trial ran out → CE
            SelfLicenseStatus.Expired when !IsTrial && GraceUntilUtc.HasValue && nowUtc <= GraceUntilUtc.Value => false, // <-- paid licence inside its grace
            SelfLicenseStatus.Expired => true,
            _ => false,
        };
    }

    /// <summary>Convenience <see cref="IsCommunityNow(DateTime)"/> against <see cref="DateTime.UtcNow"/>.</summary>
    public bool IsCommunity => IsCommunityNow(DateTime.UtcNow);

    /// <summary>True when this instance is enforced and running on the <b>free Community Edition</b>
    /// floor <b>now</b>.</summary>
    /// <param name="nowUtc">What "now" means for expiry/grace (injectable for tests). UTC.</param>
    public bool IsCommunityEdition(DateTime nowUtc)
        => Enforced && IsCommunityNow(nowUtc);

    /// <summary>The <b>effective</b> max-ACTIVE-licenses cap right now: the floored
    /// <see cref="CommunityMaxActiveLicenses"/> while license-less/expired (mirrors
    /// <see cref="IsCommunityNow"/>), otherwise the licence's own value (null = unlimited / unrestricted).</summary>
    /// <param name="nowUtc">What "now" means for expiry/grace (injectable for tests). UTC.</param>
    public long? EffectiveMaxActiveLicenses(DateTime nowUtc)
        => Status == SelfLicenseStatus.Unconfigured
            ? null
            : IsCommunityNow(nowUtc) ? CommunityMaxActiveLicenses : MaxActiveLicenses;

    /// <summary>The <b>effective</b> max-products cap right now: the floored
    /// <see cref="CommunityMaxProducts"/> while license-less/expired (mirrors
    /// <see cref="IsCommunityNow"/>), otherwise the licence's own value (null = unlimited / unrestricted).</summary>
    /// <param name="nowUtc">What "now" means for expiry/grace (injectable for tests). UTC.</param>
    public int? EffectiveMaxProducts(DateTime nowUtc)
        => Status == SelfLicenseStatus.Unconfigured
            ? null
            : IsCommunityNow(nowUtc) ? CommunityMaxProducts : MaxProducts;

    /// <summary>The edition label to <b>display</b>: "Community" while unconfigured, unlicensed or on the
    /// Community floor after expiry, "Trial" during an active instant trial, otherwise the edition (or
    /// "Licensed" / "Unlicensed" when it has none).</summary>
    public string DisplayEdition
    {
        get
        {
            if (Status == SelfLicenseStatus.Unconfigured) return "Community";
            if (Status == SelfLicenseStatus.InstantTrial) return InstantTrialExpiredFlag ? "Community" : "Trial";
            if (Status == SelfLicenseStatus.Missing) return "Community"; // <-- unlicensed
            // An expired trial, or a paid licence past its grace, shows as Community.
            if (Status == SelfLicenseStatus.Expired && IsCommunityNow(DateTime.UtcNow)) return "Community";
            return string.IsNullOrWhiteSpace(Edition) ? (IsLicensed ? "Licensed" : "Unlicensed") : Edition;
        }
    }

    // —— INSTANT 3-DAY TRIAL STATES —— //
    /// <summary>True for the in-window 3-day instant trial: everything is unlocked. False once the
    /// trial expires (the instance then degrades to the Community Edition floor).</summary>
    public bool IsInstantTrialActive(DateTime nowUtc)
        => Status == SelfLicenseStatus.InstantTrial && !InstantTrialExpiredFlag;

    /// <summary>True once the 3-day instant trial has expired — the instance is back on the
    /// Community Edition floor.</summary>
    public bool IsInstantTrialGrace(DateTime nowUtc)
        => Status == SelfLicenseStatus.InstantTrial && InstantTrialExpiredFlag;

    /// <summary>Is the named feature available now? See <see cref="HasFeature(string, DateTime)"/>.</summary>
    public bool HasFeature(string feature) => HasFeature(feature, DateTime.UtcNow);

    /// <summary>Is the named feature available? Unconfigured → true; instant trial → true until it
    /// expires; a valid licence, or a paid licence still within its grace → the entitlement must be
    /// enabled; otherwise false.</summary>
    public bool HasFeature(string feature, DateTime nowUtc)
    {
        if (Status == SelfLicenseStatus.Unconfigured) return true; // <-- non-enforcing build: no gate
        if (Status == SelfLicenseStatus.InstantTrial) return !InstantTrialExpiredFlag; // <-- trial: all features; expired → gate off
        if (Status != SelfLicenseStatus.Valid)
            return Status == SelfLicenseStatus.Expired && !IsTrial // <-- only a paid licence keeps its features in the grace
                && GraceUntilUtc.HasValue && nowUtc <= GraceUntilUtc.Value
                && Entitlements.IsEnabled(feature);
        return Entitlements.IsEnabled(feature);
    }

    /// <summary>True when this instance is blocked from running right now: the configured licence is invalid.</summary>
    public bool RuntimeBlocked(DateTime nowUtc)
        => Status == SelfLicenseStatus.Invalid;

    /// <summary>True when <b>writes</b> are blocked now: an invalid licence, an unknown state, or a paid
    /// licence in its read-only grace.</summary>
    public bool WritesBlocked(DateTime nowUtc) => Status switch
    {
        SelfLicenseStatus.Unconfigured => false,                    // non-enforcing build
        SelfLicenseStatus.Missing => false,                         // no licence entered yet
        SelfLicenseStatus.Invalid => true,
        SelfLicenseStatus.Valid => false,
        SelfLicenseStatus.InstantTrial => false,                    // instant trial, active or expired
        SelfLicenseStatus.Expired => !IsTrial && GraceUntilUtc.HasValue && nowUtc <= GraceUntilUtc.Value, // paid licence: read-only during the grace
        _ => true,
    };

    /// <summary>Whole days until the licence expires — negative once past expiry, <c>null</c> when unset.</summary>
    public int? DaysUntilExpiry(DateTime nowUtc)
    {
        DateTime ed;
        if (ExpiryUtc == null) return null;
        ed = ExpiryUtc.GetValueOrDefault();
        return (int)Math.Ceiling((ed - nowUtc).TotalDays);
    }

    /// <summary>Days left in the post-expiry read-only grace of a paid licence (0 = grace over;
    /// <c>null</c> when not in a paid expiry).</summary>
    public int? GraceDaysLeft(DateTime nowUtc)
    {
        DateTime gu;
        return Status != SelfLicenseStatus.Expired || IsTrial || GraceUntilUtc == null
            ? null
            : Math.Max(0, (int)Math.Ceiling(((gu = GraceUntilUtc.GetValueOrDefault()) - nowUtc).TotalDays));
    }

    /// <summary>True when the console should draw the licence date-gate countdown: for any enforced
    /// state other than a valid licence, and for a valid licence with <b>3 days or less</b> left
    /// (trial) or <b>15 days or less</b> left (paid). A comfortably-licensed instance shows nothing.</summary>
    public bool Highlight(DateTime nowUtc)
    {
        if (Status != SelfLicenseStatus.Valid) return Enforced;
        var dl = DaysUntilExpiry(nowUtc);
        if (!dl.HasValue) return false;
        int limit = IsTrial ? 3 : 15;
        return dl.Value <= limit;
    }

    /// <summary>A short machine phase: off / gated / community / active / grace / expiring.</summary>
    public string Phase(DateTime nowUtc)
    {
        if (Status == SelfLicenseStatus.Unconfigured) return "off";
        if (RuntimeBlocked(nowUtc)) return "gated";
        if (IsCommunityNow(nowUtc)) return "community";
        if (Status == SelfLicenseStatus.InstantTrial) return "active";
        if (Status == SelfLicenseStatus.Expired) return "grace";
        if (Highlight(nowUtc)) return "expiring";
        return "active";
    }

    /// <summary>An instant trial in its active 3-day window — full access, countdown shown.</summary>
    public static SelfLicenseState InstantTrialActive(DateTime startedUtc, DateTime expiryUtc, DateTime nowUtc)
    {
        var days = Math.Max(0, (int)Math.Ceiling((expiryUtc - nowUtc).TotalDays));
        return new SelfLicenseState
        {
            Status = SelfLicenseStatus.InstantTrial,
            InstantTrialExpiredFlag = false,
            Licensee = "Instant trial (unregistered)",
            Edition = "instant-trial",
            IsTrial = true,
            ExpiryUtc = expiryUtc,
            GraceUntilUtc = null,
            Entitlements = EntitlementSet.Empty,
            MaxActiveLicenses = null,
            MaxProducts = null,
            Message = $"3-day instant trial active — {days} day(s) left (expires {expiryUtc:yyyy-MM-dd}). " +
                      "Full access for evaluation. When it ends, the instance becomes read-only; enter a Valvoria license to continue issuing.",
        };
    }

    /// <summary>An instant trial that expired → COMMUNITY EDITION fallback. Issuing keeps
    /// working at the diluted caps (<see cref="CommunityMaxActiveLicenses"/> / <see cref="CommunityMaxProducts"/>);
    /// no forced "license required" state, no grace day.</summary>
    public static SelfLicenseState InstantTrialExpired(DateTime startedUtc, DateTime expiryUtc)
        => new()
        {
            Status = SelfLicenseStatus.InstantTrial,
            InstantTrialExpiredFlag = true,
            Licensee = "Instant trial (expired)",
            Edition = "instant-trial",
            IsTrial = true,
            ExpiryUtc = expiryUtc,
            GraceUntilUtc = null,
            Entitlements = EntitlementSet.Empty,
            MaxActiveLicenses = null,
            MaxProducts = null,
            Message = $"Your 3-day pre-trial ended on {expiryUtc:yyyy-MM-dd}. Valvoria has fallen back to the free " +
                      $"Community Edition: issuing keeps working up to {CommunityMaxActiveLicenses} active licenses " +
                      "on 1 product (single node, online activation). Enter a Valvoria license to lift the caps and add offline / air-gapped activation, SSO and white-label.",
        };

    // —— core evaluation (pure) —— //
    /// <summary>Evaluates the configured license.</summary>
    /// <param name="firstBootUtc">First start of this instance (not used by the evaluation).</param>
    /// <param name="graceDays">Read-only grace after expiry.</param>
    public static SelfLicenseState Evaluate(string? licenseJson, string publicKeyBase64, string? product, DateTime firstBootUtc, DateTime nowUtc, int graceDays)
    {
        var grace = TimeSpan.FromDays(graceDays <= 0 ? 15 : graceDays);

        if (string.IsNullOrWhiteSpace(publicKeyBase64))
            return new SelfLicenseState
            {
                Status = SelfLicenseStatus.Unconfigured,
                GraceUntilUtc = null,
                Message = "Self-licensing is not configured on this build (no verification key); enforcement is off.",
            };
        if (string.IsNullOrWhiteSpace(licenseJson))
            // <-- no licence/trial entered — the free Community Edition.
            return new SelfLicenseState
            {
                Status = SelfLicenseStatus.Missing,
                GraceUntilUtc = null,
                Message = $"No Valvoria license is configured — running as the free Community Edition (up to {CommunityMaxActiveLicenses} active licenses, 1 product, single node, online activation). Set VALVORIA_SELF_LICENSE to a license or trial key to lift the caps and add offline / air-gapped activation, SSO and white-label. Request one at https://licensing.example/request-key?product=valvoria-self-hosted (emailed to you).",
            };

        LicenseDocument? doc;
        try { doc = LicenseDocument.Parse(licenseJson); }
        catch { doc = null; }
        if (doc == null)
            return new SelfLicenseState
            {
                Status = SelfLicenseStatus.Invalid,
                GraceUntilUtc = null,
                Message = "The configured Valvoria license could not be parsed.",
            };

        RsaPublicKey key;
        try { key = RsaPublicKey.FromSubjectPublicKeyInfoBase64(publicKeyBase64); }
        catch
        {
            return new SelfLicenseState { Status = SelfLicenseStatus.Unconfigured, Message = "Self-license public key is malformed; enforcement is off." };
        }

        LicenseInfo info;
        using (key)
            info = LicenseValidator.Validate(doc, key, new LicenseValidationOptions
            {
                ExpectedProduct = product,
                // Evaluate licence validity at the same (possibly injected, for tests) clock
                // as the expiry/grace math below.
                UtcNow = () => nowUtc,
            });

        switch (info.Status)
        {
            case LicenseStatus.Valid:
            {
                var limits = ReadLimits(info.Entitlements);
                var isTrial = info.IsTrial || info.Entitlements.IsEnabled("trial");
                var valid = new SelfLicenseState
                {
                    Status = SelfLicenseStatus.Valid,
                    Licensee = info.Licensee,
                    Edition = EditionLabel(doc, info),
                    IsTrial = isTrial,
                    ExpiryUtc = info.ExpiryUtc,
                    GraceUntilUtc = null,
                    Entitlements = info.Entitlements,
                    MaxActiveLicenses = limits.maxActive,
                    MaxProducts = limits.maxProducts,
                    Message = $"Licensed to {info.Licensee} ({EditionLabel(doc, info)}{(isTrial ? ", trial" : "")}).",
                };
                return valid;
            }
            case LicenseStatus.Expired:
            {
                // A TRIAL's window ends AT expiry (no read-only grace after trial expiry) — only a
                // PURCHASED license gets the read-only grace.
                var ent = new EntitlementSet(doc.Entitlements);
                var exp = TryParseUtc(doc.ExpiryUtc);
                var limits = ReadLimits(ent);
                var isTrial = doc.Trial || ent.IsEnabled("trial");
                var gUntil = isTrial ? exp : (exp ?? nowUtc) + grace;
                var expired = new SelfLicenseState
                {
                    Status = SelfLicenseStatus.Expired,
                    Licensee = doc.Licensee,
                    Edition = doc.Tier ?? "licensed",
                    IsTrial = isTrial,
                    ExpiryUtc = exp,
                    GraceUntilUtc = gUntil,
                    Entitlements = ent,
                    MaxActiveLicenses = limits.maxActive,
                    MaxProducts = limits.maxProducts,
                    Message = isTrial
                        ? $"Your Valvoria Enterprise trial expired on {exp:yyyy-MM-dd}. Enter a license key to continue running this instance."
                        : $"Your Valvoria license expired on {exp:yyyy-MM-dd}. Renew within {grace.Days} days — the instance is read-only until then, and stops afterward.",
                };
                return expired;
            }
            default:
                // Fail closed: ALL other (unverified) statuses are INVALID.
                return new SelfLicenseState { Status = SelfLicenseStatus.Invalid, GraceUntilUtc = null, Message = $"The configured Valvoria license is not valid ({info.Status})." };
        }
    }

    private static (long? maxActive, int? maxProducts) ReadLimits(EntitlementSet ent)
    {
        var active = ParseLimit(ent.GetRaw("max_active_licenses"));
        var products = ParseLimit(ent.GetRaw("max_products"));
        return (active, products.HasValue ? (int?)(products.Value > int.MaxValue ? int.MaxValue : (int)products.Value) : null);
    }

    private static long? ParseLimit(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "unlimited", StringComparison.OrdinalIgnoreCase)) return null;
        return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    private static string EditionLabel(LicenseDocument doc, LicenseInfo info) =>
        string.IsNullOrEmpty(doc.Tier) ? info.Edition.ToString().ToLowerInvariant() : doc.Tier!;

    private static DateTime? TryParseUtc(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>Human-readable banner text.</summary>
    public string Message { get; init; } = "";
}
