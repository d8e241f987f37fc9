/*
 * Declares the incoming fulfilment event record and a result pairing a status string with the
 * affected license.
 */
using Valvoria.IssuingService.Data;

namespace Valvoria.IssuingService.Services;

public record FulfillEvent(
    string Type,
    string Licensee,
    string Product,
    string? Tier,
    int? Seats,
    string? ExpiryUtc,
    string OrderRef,
    string Email,
    string? Tenant = null);

public record FulfillResult(
    string Status,
    License License);
