using System.Collections.Generic;

namespace Valvoria.IssuingService;

/// <summary>Row shape for the admin licences list.</summary>
public sealed record AdminLicenseView(
    string Id, string Licensee, string Product, string Tier, int Seats, int Used,
    string ExpiryUtc, bool Revoked, bool Trial, string CreatedAt,
    string? ContactEmail = null, string? Notes = null,
    string? OrderRef = null, string? ResellerId = null,
    Dictionary<string, string>? Entitlements = null,
    // Support & maintenance coverage state of the licence record.
    bool? CoverageConfigured = null, string? CoverageMode = null, string? CoverageSupportUntilUtc = null);
