using System;
using Valvoria.Coverage;
using Valvoria.Entitlements;

namespace Valvoria.Licensing;

/// <summary>
/// The result of validating a license or lease. Immutable; a non-valid result is always
/// <see cref="Edition.Free"/> with an empty entitlement set and a human-readable <see cref="Message"/>.
/// </summary>
public sealed class LicenseInfo
{
    public LicenseStatus Status { get; private init; }
    public bool IsValid => Status == LicenseStatus.Valid;
    /// <summary>Valid and above the free edition.</summary>
    public bool IsPaid => IsValid && Edition != Edition.Free;
    public bool IsTrial { get; private init; }
    public Edition Edition { get; private init; }
    public string? Licensee { get; private init; }
    public string? Product { get; private init; }
    /// <summary>The license id (a lease's license key).</summary>
    public string? LicenseId { get; private init; }
    public DateTime? ExpiryUtc { get; private init; }
    public int? TrialDays { get; private init; }
    public int? DaysRemaining { get; private init; }
    public EntitlementSet Entitlements { get; private init; } = EntitlementSet.Empty;
    /// <summary>Why the result is what it is; empty for a valid result.</summary>
    public string Message { get; private init; } = "";
    /// <summary>The build's coverage decision, when the client layered one on.</summary>
    public CoverageDecision? Coverage { get; private init; }

    private LicenseInfo() { }

    /// <summary>A non-valid (free-tier) result carrying <paramref name="status"/> and a message.</summary>
    public static LicenseInfo Free(LicenseStatus status, string message) =>
        new() { Status = status, Edition = Edition.Free, Message = message ?? "" };

    public static LicenseInfo Valid(Edition edition, string? licensee, DateTime? expiresUtc, bool trial,
        int? daysRemaining, string? product, string? licenseKey, EntitlementSet? entitlements, int? trialDays = null) =>
        new()
        {
            Status = LicenseStatus.Valid, Edition = edition, Licensee = licensee, ExpiryUtc = expiresUtc,
            IsTrial = trial, DaysRemaining = daysRemaining, Product = product, LicenseId = licenseKey,
            Entitlements = entitlements ?? EntitlementSet.Empty, TrialDays = trialDays,
        };

    public LicenseInfo WithExpiry(DateTime expiryUtc) => Copy(expiryUtc, Coverage);

    public LicenseInfo WithCoverage(CoverageDecision coverage) => Copy(ExpiryUtc, coverage);

    private LicenseInfo Copy(DateTime? expiry, CoverageDecision? coverage) => new()
    {
        Status = Status, IsTrial = IsTrial, Edition = Edition, Licensee = Licensee, Product = Product,
        LicenseId = LicenseId, ExpiryUtc = expiry, TrialDays = TrialDays, DaysRemaining = DaysRemaining,
        Entitlements = Entitlements, Message = Message, Coverage = coverage,
    };
}
