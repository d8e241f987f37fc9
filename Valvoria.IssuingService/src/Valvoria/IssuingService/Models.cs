/*
 * Immutable records defining the reseller and member payloads exchanged by the issuing service.
 */
namespace Valvoria.IssuingService;

public sealed record CreateResellerRequest(string Name, int SeatAllocation, string Product);
public sealed record CreateResellerResponse(string Id, string Name, int SeatAllocation, string Product, string Token);
/// <summary>
/// Both fields are nullable, so either may be omitted.
/// </summary>
public sealed record UpdateResellerRequest(int? SeatAllocation, bool? Enabled);
public sealed record CreateMemberRequest(string Name, string Role, string? Email = null);
