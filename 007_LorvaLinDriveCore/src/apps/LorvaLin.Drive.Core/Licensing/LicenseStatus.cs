namespace LorvaLin.Drive.Core.Licensing;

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
