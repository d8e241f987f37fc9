namespace Valvoria.IssuingService.Services;

using Valvoria.IssuingService.Data;

/// <summary>The authenticated caller of a request.</summary>
public sealed record Principal(string TenantId, string ActorId, string ActorName, TeamRole Role);
