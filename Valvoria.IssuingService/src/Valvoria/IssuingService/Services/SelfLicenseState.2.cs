using Valvoria.Crypto;
using Valvoria.Entitlements;
using Valvoria.Licensing;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Valvoria's own licence posture for THIS instance, evaluated from the <c>VALVORIA_SELF_LICENSE</c>
/// document against the configured verification key.
///
/// <para><b>How it behaves as it ages, relative to <c>expires_at_utc</c>:</b>
/// licensed → the UI shows a countdown that highlights inside the last 15 days (3 for a Valvoria
/// Enterprise trial); within the grace window past expiry (15 days by default) the UI flags it and
/// new writes are refused; past grace, or at once for an expired trial, runtime use is stopped.</para>
///
/// <para><b>Enforcement:</b> a missing, unparseable or invalid licence is enforcing (writes and runtime
/// blocked). Only <see cref="SelfLicenseStatus.Unconfigured"/> — no or malformed verification key —
/// is non-enforcing.</para>
/// </summary>
public sealed class SelfLicenseState
{
    public SelfLicenseStatus Status          { get; init; }
    public string            Message         { get; init; } = "";
    public string?           Licensee        { get; init; }
    public string?           Edition         { get; init; }      // team / enterprise / enterpriseplus
    public bool              IsTrial         { get; init; }
    public DateTime?         ExpiryUtc       { get; init; }
    public DateTime?         GraceUntilUtc   { get; init; }
    public long?             MaxActiveLicenses { get; init; }
    public int?              MaxProducts       { get; init; }
    private EntitlementSet Entitlements { get; init; } = EntitlementSet.Empty;

    /// <summary>Licence verified good.</summary>
    public bool IsLicensed => Status == SelfLicenseStatus.Valid;

    /// <summary>False only when self-licensing is not configured.</summary>
    public bool Enforced => Status != SelfLicenseStatus.Unconfigured;

    /// <summary>Feature gate: everything is allowed when not configured; otherwise the feature must be
    /// enabled by a valid licence or by an expired non-trial licence.</summary>
    public bool HasFeature(string feature)
    {
        if (Status == SelfLicenseStatus.Unconfigured)
            return true;
        bool usable = Status == SelfLicenseStatus.Valid
                      || (Status == SelfLicenseStatus.Expired && !IsTrial);
        return usable && Entitlements.IsEnabled(feature);
    }

    /// <summary>True when runtime use is stopped: no or invalid licence, an expired trial, or an
    /// expired licence past its grace end.</summary>
    public bool RuntimeBlocked(DateTime nowUtc)
    {
        switch (Status)
        {
            case SelfLicenseStatus.Unconfigured:
                return false;                       // not configured: nothing enforced
            case SelfLicenseStatus.Missing:
            case SelfLicenseStatus.Invalid:
                return true;
            case SelfLicenseStatus.Valid:
                return false;
            case SelfLicenseStatus.Expired:
                if (IsTrial)
                    return true;                    // Valvoria Enterprise trials stop immediately at expiry
                return GraceUntilUtc is null || nowUtc > GraceUntilUtc;
            default:
                return true;
        }
    }

    /// <summary>New mutations refused in every state but a valid licence.
    /// Unconfigured (no verification key) stays non-enforcing.</summary>
    public bool WritesBlocked(DateTime nowUtc)
        => Status != SelfLicenseStatus.Valid && Status != SelfLicenseStatus.Unconfigured;

    /// <summary>Whole days left until expiry (negative past it); null with no expiry set.</summary>
    public int? DaysUntilExpiry(DateTime nowUtc)
        => ExpiryUtc is { } e ? (int)Math.Ceiling((e - nowUtc).TotalDays) : null;

    /// <summary>Days of grace remaining (0 once it's over); null unless an expired non-trial licence
    /// with a grace end.</summary>
    public int? GraceDaysLeft(DateTime nowUtc)
        => Status == SelfLicenseStatus.Expired && !IsTrial && GraceUntilUtc is { } g
            ? Math.Max(0, (int)Math.Ceiling((g - nowUtc).TotalDays))
            : null;

    /// <summary>
    /// True inside the UI's countdown window: the last 3 days of a valid Valvoria Enterprise trial,
    /// otherwise the last 15 days of a valid licence. Any other enforcing state is always highlighted.
    /// </summary>
    public bool Highlight(DateTime nowUtc)
    {
        if (Status != SelfLicenseStatus.Valid)
            return Enforced;
        int? days = DaysUntilExpiry(nowUtc);
        if (days is null)
            return false;
        int window = IsTrial ? 3 : 15;
        return days <= window;
    }

    /// <summary>
    /// UI phase label for a sticky footer / diagnostics chip. One of <c>off</c>,
    /// <c>active</c>, <c>expiring</c>, <c>grace</c>, <c>gated</c>.
    /// </summary>
    public string Phase(DateTime nowUtc)
    {
        if (Status == SelfLicenseStatus.Unconfigured)
            return "off";
        if (RuntimeBlocked(nowUtc))
            return "gated";
        if (Status == SelfLicenseStatus.Expired)
            return "grace";
        if (Highlight(nowUtc))
            return "expiring";
        return "active";
    }

    /// <summary><paramref name="product"/> is the product the licence must be issued for.</summary>
    public static SelfLicenseState Evaluate(string? licenseJson, string? publicKeyBase64,
        string product, DateTime firstBootUtc, DateTime nowUtc, int graceDays)
    {
        var grace = TimeSpan.FromDays(graceDays <= 0 ? 15 : graceDays);

        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return new SelfLicenseState
            {
                Status = SelfLicenseStatus.Unconfigured,
                Message = "Self-licensing is not configured on this build (no verification key); "
                        + "enforcement is off.",
            };
        }

        if (string.IsNullOrWhiteSpace(licenseJson))
        {
            return new SelfLicenseState
            {
                Status = SelfLicenseStatus.Missing,
                Message = "No Valvoria license is configured. Set VALVORIA_SELF_LICENSE to a license "
                        + "or trial key from Bradeto to run this instance. Request one at "
                        + "https://rennerix.example/request-key?product=valvoria-self-hosted"
                        + " (emailed to you).",
            };
        }

        LicenseDocument? doc;
        try { doc = LicenseDocument.Parse(licenseJson); }
        catch { doc = null; }
        if (doc is null)
            return new SelfLicenseState { Status = SelfLicenseStatus.Invalid, Message = "The configured Valvoria license could not be parsed." };

        RsaPublicKey key;
        try { key = RsaPublicKey.FromSubjectPublicKeyInfoBase64(publicKeyBase64); }
        catch
        {
            return new SelfLicenseState { Status = SelfLicenseStatus.Unconfigured, Message = "Self-license public key is malformed; enforcement is off." };
        }

        LicenseInfo info;
        using (key)
        {
            info = LicenseValidator.Validate(doc, key,
                new LicenseValidationOptions { ExpectedProduct = product, UtcNow = () => nowUtc });
        }

        switch (info.Status)
        {
            case LicenseStatus.Valid:
                var (limActive, limProducts) = ReadLimits(info.Entitlements);
                bool trialValid = info.Entitlements.IsEnabled(ValvoriaSelfLicensing.Feature.Trial);
                return new SelfLicenseState
                {
                    Status  = SelfLicenseStatus.Valid,
                    Licensee = info.Licensee,
                    Edition  = EditionLabel(doc, info),
                    IsTrial  = trialValid,
                    ExpiryUtc = info.ExpiryUtc,
                    GraceUntilUtc = null,
                    Entitlements = info.Entitlements,
                    MaxActiveLicenses = limActive,
                    MaxProducts = limProducts,
                    Message  = $"Licensed to {info.Licensee} ({EditionLabel(doc, info)}{(trialValid ? ", trial" : "")}).",
                };
            case LicenseStatus.Expired:
                var entExpired = new EntitlementSet(doc.Entitlements);
                var expiryUtc = TryParseUtc(doc.ExpiryUtc);
                var (limA, limP) = ReadLimits(entExpired);
                bool trialExpired = entExpired.IsEnabled(ValvoriaSelfLicensing.Feature.Trial);
                var graceUntil = trialExpired ? expiryUtc : (expiryUtc ?? nowUtc) + grace;
                string blurb = trialExpired
                    ? $"Your Valvoria Enterprise trial expired on {expiryUtc:yyyy-MM-dd}. Enter a license key to continue running this instance."
                    : $"Your Valvoria license expired on {expiryUtc:yyyy-MM-dd}. Renew within {grace.Days} days — the instance is read-only until then, and stops afterward.";
                return new SelfLicenseState
                {
                    Status  = SelfLicenseStatus.Expired,
                    Licensee = doc.Licensee,
                    Edition  = doc.Tier ?? "licensed",
                    IsTrial  = trialExpired,
                    ExpiryUtc = expiryUtc,
                    GraceUntilUtc = graceUntil,
                    Entitlements = entExpired,
                    MaxActiveLicenses = limA,
                    MaxProducts = limP,
                    Message  = blurb,
                };
            default:
                return new SelfLicenseState
                {
                    Status = SelfLicenseStatus.Invalid,
                    Message = $"The configured Valvoria license is not valid ({info.Status}).",
                };
        }
    }

    /// <summary>Reads <c>"max-active-licenses"</c> / <c>"max-products"</c> entitlement limits,
    /// normalising "unlimited" or absence to null. max-products is an int, so it saturates.</summary>
    private static (long? actLicenses, int? products) ReadLimits(EntitlementSet ent)
    {
        var actLicenses = ParseLimit(ent.GetRaw("max-active-licenses"));
        var actProducts = ParseLimit(ent.GetRaw("max-products"));
        int? products = actProducts is { } v ? (v > int.MaxValue ? int.MaxValue : (int)v) : null;
        return (actLicenses, products);
    }

    private static long? ParseLimit(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "unlimited", StringComparison.OrdinalIgnoreCase))
            return null;
        return long.TryParse(raw, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null;
    }

    private static string EditionLabel(LicenseDocument doc, LicenseInfo info) =>
        string.IsNullOrEmpty(doc.Tier) ? info.Edition.ToString().ToLowerInvariant() : doc.Tier!;

    private static DateTime? TryParseUtc(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;
}
