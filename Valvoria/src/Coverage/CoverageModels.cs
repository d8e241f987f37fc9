/*
 * Declares the enums that make up the coverage vocabulary: status, why something is not covered,
 * mode, the follow-up action, check and verification results, and where a grant came from. No
 * logic lives here.
 */
namespace Valvoria.Coverage;

/// <summary>
/// These values are implicit ordinals starting at 0, so reordering members changes their numbers.
/// </summary>
public enum CoverageStatus
{
    Covered,
    NotCovered,
    NotConfigured,
    Unavailable,
}

public enum NotCoveredReason
{
    /// <summary>
    /// None has value 0, so a default-initialized field of this type means no reason.
    /// </summary>
    None,
    WindowLapsed,
    OutsideVersionRange,
}

public enum CoverageMode
{
    Enforced,
    Unenforced,
}

public enum CoverageAction
{
    /// <summary>
    /// None has value 0, the default for an unassigned field of this type.
    /// </summary>
    None,
    Renew,
    Upgrade,
    DownloadCovered,
    DownloadCurrent,
    ImportLicenseFile,
}

public enum CoverageCheckStatus
{
    Covered,
    NotCovered,
    NotConfigured,
    UnavailableOffline,
}

public enum CoverageVerifyStatus
{
    /// <summary>
    /// Valid has value 0, so a default-initialized value of this type reads as Valid.
    /// </summary>
    Valid,
    Malformed,
    UnknownKey,
    BadSignature,
    RolledBack,
    WrongBinding,
    UnsupportedVersion,
}

public enum GrantReason
{
    Purchase,
    Renewal,
    Upgrade,
    Promo,
    Fallback,
    Migration,
    Legacy,
    Other,
}
