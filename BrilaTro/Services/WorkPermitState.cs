/*
 * Work permit outcomes: a list of failure reasons, with None as the default, and a three-level
 * kind that runs Ok, WarningOffline, Locked.
 */
namespace BrilaTro.Services;

public enum WorkPermitFailureReason
{
    None,
    NoInternet,
    ApiUnreachable,
    ApiError,
    LicenseInactive,
    LicenseExpired,
    DeviceMismatch,
    InvalidSignature,
    LocalGrantMissingOrCorrupt,
    ClockRollbackSuspected,
    Cancelled,
    FirmSuspended,
    Unknown
}

public enum WorkPermitKind
{
    Ok,
    WarningOffline,
    Locked
}
