/*
 * Four licensing enums with explicit values. The zero members (None, NotApplicable, Unset,
 * Unknown) are what default yields for each.
 */
namespace BoxCar.Core.Licensing;

public enum LicenseError
{
    None = 0,
    InvalidKey = 1,
    ActivationLimitReached = 2,
    KeyExpiredOrDisabled = 3,
    Network = 4,
    Unknown = 5,
}

public enum LicenseStatus
{
    NotApplicable = 0,
    TrialActive = 1,
    TrialExpired = 2,
    Licensed = 3,
    OfflineGraceExpired = 4,
    Invalid = 5,
}

public enum UsageMode
{
    Unset = 0,
    Personal = 1,
    Commercial = 2,
}

public enum ValidationOutcome
{
    Unknown = 0,
    Valid = 1,
    Rejected = 2,
}
