/*
 * Request and response shapes for activating a license key on one machine; the response carries a
 * status plus optional seat counts, license summary, lease and coverage details.
 */
namespace Valvoria.IssuingService;

public sealed record ActivateRequest(
    string Key,
    string MachineId,
    string Product,
    string? Os = null,
    string? Hostname = null,
    string? AppVersion = null,
    int? CoverageV = null,
    string? CoverageVersion = null,
    string? CoverageOn = null);

public sealed record ActivateResponse(
    string Status,
    int? Seats = null,
    int? Used = null,
    LicenseSummary? License = null,
    string? Lease = null,
    string? CoverageBlock = null,
    CoverageDecisionDto? Coverage = null);
