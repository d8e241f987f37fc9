/*
 * Immutable request records carrying coverage revoke, mode and preset inputs, whose nullable
 * members may be omitted.
 */
namespace Valvoria.IssuingService;

public sealed record CoverageRevokeRequest(string? GrantId, string? SourceRef);

public sealed record CoverageModeRequest(string Mode);

public sealed record CoveragePresetRequest(string Preset, int? Major = null, int? PeriodMonths = null, string? Channel = null);
