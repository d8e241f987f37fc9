namespace Valvoria.IssuingService.Services;

/// <summary>Outcome statuses of a blocks change (grant/use). Pool failures are reported with
/// <see cref="ConsumeStatus"/> reasons (<see cref="ConsumeStatus.UnknownAction"/>, <see cref="ConsumeStatus.NoPool"/>,
/// <see cref="ConsumeStatus.AmbiguousPool"/>).</summary>
public static class BlockStatus
{
    /// <summary>
    /// The same "not_found" text as ActivationStatus.NotFound, so a client cannot tell the two
    /// apart from the string alone.
    /// </summary>
    public const string NotFound = "not_found";
    public const string InvalidAmount = "invalid_amount";
}

/// <summary>Failure reasons when consuming from a resource pool.</summary>
public static class ConsumeStatus
{
    /// <summary>
    /// These are only failure reasons; success of a pool consume has no constant here.
    /// </summary>
    public const string UnknownAction = "unknown_action";
    public const string NoPool = "no_pool";
    public const string AmbiguousPool = "ambiguous_pool";
}

/// <summary>
/// Outcome statuses of a credit change. Like ActivationStatus these are part of the JSON
/// contract — reuse the constants, don't rename them.
/// </summary>
public static class CreditStatus
{
    /// <summary>
    /// The same "ok" text as ActivationStatus.Ok; the two are separate constants, so changing one
    /// does not change the other.
    /// </summary>
    public const string Ok = "ok";
    public const string Insufficient = "insufficient";
    /// <summary>The matched pool cannot be topped up.</summary>
    public const string NotToppable = "not_toppable";
}
