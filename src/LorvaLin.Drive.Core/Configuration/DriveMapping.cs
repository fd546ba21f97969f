namespace LorvaLin.Drive.Core.Configuration;

/// <summary>
/// One fixed drive-letter → SharePoint library mapping. The drive target is
/// the library URL. Slot preserves the list position across disabled gaps so a letter mapping survives
/// removing an intermediate row.
/// </summary>
public sealed record DriveMapping
{
    /// <summary>The library position number in the wizard's list (gaps allowed).</summary>
    public int Slot { get; init; }

    /// <summary>The assigned letter without a colon, e.g. „X“.</summary>
    public required string Letter { get; init; }

    /// <summary>The library's webUrl, e.g. „https://tenant.sharepoint.com/sites/Projekt/Shared Documents“.</summary>
    public required string Url { get; init; }

    /// <summary>The wizard's user-assigned drive title, optional in the engine.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>What the configuring user may actually do; the engine's access check is decisive.</summary>
    public AccessMode AccessMode { get; init; }

    /// <summary>Whether the drive is read-only.</summary>
    public bool ReadOnly => AccessMode == AccessMode.ReadOnly;

    /// <summary>The board area, plus the „assigned by“ policy source when one finished the setup.</summary>
    public string Source { get; init; } = "";

    /// <summary>The CBFS mounting point as letter plus colon, e.g. "X:".</summary>
    public string MountPoint => Letter + ":";

    /// <summary>The drive title, or the bare letter when no title was set.</summary>
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? Letter + ":" : DisplayName;
}
