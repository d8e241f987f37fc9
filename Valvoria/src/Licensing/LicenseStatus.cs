/*
 * Declares three enums whose members take implicit values counting up from zero: statuses,
 * editions and license kinds.
 */
namespace Valvoria.Licensing;

public enum LicenseStatus
{
    Valid,
    NoLicense,
    Malformed,
    SignatureInvalid,
    Expired,
    MachineMismatch,
    Revoked,
    ClockTampered,
}

public enum Edition { Free, Licensed, Enterprise }

public enum LicenseKind { Perpetual, Subscription, Trial }
