namespace Valvoria.IssuingService;

/// <summary>Outcome codes for license activation. Renaming a constant is a breaking change.</summary>
public static class ActivationStatus
{
    /// <summary>
    /// The string values, not the constant names, are what clients compare against, so changing a
    /// value breaks callers even if every reference compiles.
    /// </summary>
    public const string Ok = "ok";
    public const string NotFound = "not_found";
    public const string Revoked = "revoked";
    public const string Expired = "expired";
    public const string SeatLimit = "seat_limit";
}
