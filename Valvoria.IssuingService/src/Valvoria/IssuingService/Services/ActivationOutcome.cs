/*
 * Result records for activation: the status with seat counts and the licence, plus client and
 * lease metadata.
 */
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;

namespace Valvoria.IssuingService.Services;
public sealed record ActivationOutcome(string Status, int? Seats = null, int? Used = null, License? License = null, bool NewActivation = false);
public sealed record ActivationMeta(string? Os = null, string? Hostname = null, string? AppVersion = null, string? Ip = null, DateTime? LeaseExpiresUtc = null);
