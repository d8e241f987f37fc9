using System.ComponentModel.DataAnnotations;

namespace Valvoria.IssuingService;

// ── Inputs ────────────────────────────────────────────────────────────

public sealed record TopUpRequest(
    long Amount,                         // strict int
    string? Source = null,
    string? IdempotencyKey = null,
    string? ExpiresUtc = null            // set expiry (partner-authed callers only)
);
/// <summary>
/// DryRun defaults to false, so omitting it requests a real deduction.
/// </summary>
public sealed record DeductCreditsRequest(
    long Amount,                         // strict int
    string? Source = null,
    string? IdempotencyKey = null,
    bool DryRun = false
);
/// <summary>
/// Expiry travels as a string, not a DateTimeOffset, so binding never rejects a malformed
/// timestamp; its format is checked only where it is parsed.
/// </summary>
public sealed record TransferCreditsRequest(
    string ToPoolId,
    long Amount,
    string? IdempotencyKey = null,
    string? DestExpiresUtc = null    // expiry of destination credit (partner-authed callers only)
);

/// <summary>
/// Url may be null, and RotateSecret is false when omitted.
/// </summary>
public sealed record SetEventWebhookRequest(string? Url, bool RotateSecret = false);

// `expiresUtc` — partner/operator-authed callers only (ignored from a node-authed caller).
// Omitted/null → the block never expires. Must be a future timestamp.
public sealed record IssueBlockRequest(long Amount, string? MachineId = null, string? ExpiresUtc = null);

// `days` is optional when the calling key has no time-limit. A key minted WITH a time
// limit rejects a null/absent `days` — a self-licence it mints can never outlive its own key.
public sealed record IssueSelfLicenseRequest(
    string? Licensee, string? Edition = null, int? Days = null,
    long? MaxActiveLicenses = null, int? MaxProducts = null, string[]? Features = null, string? Tier = null);

/// <summary>
/// Both members have defaults, so an empty body binds to a null key with Rotate false.
/// </summary>
public sealed record ProductSigningKeyRequest(string? PrivateKeyPkcs8Base64 = null, bool Rotate = false);
