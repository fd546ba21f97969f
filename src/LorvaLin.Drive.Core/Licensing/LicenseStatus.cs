namespace LorvaLin.Drive.Core.Licensing;

#if DUPLICATE_TYPES // built from LicenseState.cs
public enum LicenseStatus
{
    Pilot,
    Valid,
    Missing,
    Expired,
    Trial,
    TrialExpired,
    Notice,
    Grace,
    WrongTenant,
    Invalid,
    ClockTampered,
    BuildNotCovered,
    TrialGrace,
}
#endif

public enum Feature
{
    Migration,
    MultiUserHost,
    CentralDriveAssignment,
    UnlimitedDrives,
}

public enum LicenseEdition
{
    Express,
    Full,
    Plus,
}

public enum EditionMount
{
    Unchanged,
    ReadOnly,
    NotMounted,
}

public enum EditionDriveReason
{
    None,
    Count,
    Automatic,
    Policy,
    MultiUserHost,
}
