/*
 * Records carrying an activation's status, seat limit and usage with its License, plus optional
 * client details such as OS, hostname, IP and lease expiry.
 */
using Valvoria.IssuingService.Data;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;

namespace Valvoria.IssuingService.Services;

public sealed record ActivationOutcome(string Status, int? Seats, int? Used, License License, bool NewActivation = false);

public sealed record ActivationMeta(string? Os = null, string? Hostname = null, string? AppVersion = null,
    string? Ip = null, DateTime? LeaseExpiresUtc = null);
