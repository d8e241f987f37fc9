/*
 * Holds one pool's usage figures as an immutable record; LicenseId may be null.
 */
namespace Valvoria.IssuingService.Services;

public sealed record PoolUsageLine(Guid PoolId, string? LicenseId, string Product, string Name, string Unit, long Entitled, long Consumed, long Balance);
