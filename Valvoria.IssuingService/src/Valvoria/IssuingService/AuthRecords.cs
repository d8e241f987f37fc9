/*
 * Immutable request records carry the inputs for trial, portal, password, login, MFA, SSO and
 * session calls; every field except Days is nullable, so consumers must handle missing values.
 */
namespace Valvoria.IssuingService;

public sealed record ProductTrialRequest  (int Days, string? Tier, int? Seats);
public sealed record TrialRequest(string? Product, string? Email, string? Company, string? Tenant);
public sealed record PortalRequest(string? Email);
public sealed record PortalFreeSeatRequest(string? MachineId);
public sealed record SetPasswordRequest(string? Password);

public sealed record LoginRequest(string? Email, string? Password);
/// <summary>
/// Carries the email and password again alongside the code, so each MFA request holds full
/// credentials.
/// </summary>
public sealed record MfaRequest(string? Email, string? Password, string? Code);
public sealed record SsoRequest(string? IdToken);
public sealed record SupabaseSessionRequest(string? AccessToken);
