namespace Valvoria.IssuingService.Coverage;

/// <summary>
/// The coverage/revocation model — types and constants only.
/// Nothing in this file enforces anything.
/// </summary>
public enum CoverageError
{
    /// <summary>
    /// Members carry no explicit values, so inserting or reordering one shifts the numbers of all
    /// later members wherever they are stored or sent as integers.
    /// </summary>
    LicenseNotFound,
    GrantNotFound,
    CrossLicense,
    RevokeRevocation,
    Conflict,
}

/// <summary>Built-in coverage shapes.</summary>
public enum CoveragePreset
{
    /// <summary>Indefinite key coverage.</summary>
    Lifetime,
    /// <summary>Key rights plus updates for a fixed period.</summary>
    UpdatesForPeriod,
    /// <summary>Coverage pinned to one major version.</summary>
    OneMajor,
    /// <summary>One major version plus upgrade protection.</summary>
    OneMajorPlusUpgradeProtection,
    /// <summary>Coverage valid while a subscription is active.</summary>
    Subscription,
    /// <summary>Subscription coverage with a perpetual fallback after expiry.</summary>
    SubscriptionWithFallback,
}
