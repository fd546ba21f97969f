/*
 * Option enums for drive configuration. SiteTypes is a bit-flag set whose values combine: Team |
 * Classic is 5, and None (0) means no type is selected.
 */
using System;

namespace LorvaLin.Drive.Core.Configuration;

public enum AccessMode
{
    ReadWrite,
    ReadOnly
}

[Flags]
public enum SiteTypes
{
    None = 0,
    Team = 1,
    Communication = 2,
    Classic = 4,
}

public enum FileDatabaseMode
{
    Warn,
    Block
}

public enum SyncClientMode
{
    Warn,
    DoNotMount,
    Ignore
}

public enum VersioningMode
{
    Warn,
    ReadOnly
}

public enum LoginMethod
{
    Automatisch,
    NurBrowser,
    NurWam,
    WamMitRueckfall,
}

public enum LibraryMode
{
    DefaultLibrary,
    AllLibraries
}

public enum ResourceProfile
{
    Standard,
    Sparsam,
    Leistung
}

public enum AadJoinType { None, Device, Workplace }
