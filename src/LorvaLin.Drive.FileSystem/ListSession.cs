using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// One SharePoint list drive: the list's folder entries as folders - shared
/// Core with the collection drive, list specific only in where membership and
/// the rights basis come from (<see cref="ListSource"/>).
/// </summary>
public sealed class ListSession : CollectionSession
{
    /// <summary>
    /// The same instance the base receives, held with its list type for Slot, Overview and settings
    /// changes.
    /// </summary>
    readonly ListSource _source;

    /// <summary>
    /// Builds the source once and chains, so the base and _source share one instance. A single
    /// constructor could not pass it to both.
    /// </summary>
    public ListSession(ListSourceSettings settings, MountServices services, string? blockedReason = null)
        : this(new ListSource(settings, services), settings, services, blockedReason)
    {
    }

    /// <summary>
    /// Blocked state is part of the key, so the same settings give different keys when blocked and
    /// unblocked, and the two never count as unchanged.
    /// </summary>
    ListSession(ListSource source, ListSourceSettings settings, MountServices services, string? blockedReason)
        : base(source, settings.Letter, settings.Label, settings.AccessMode, services,
            KeyFor(settings, blockedReason != null), blockedReason, "list-root", "entry:", "sub:")
        => _source = source;

    /// <summary>
    /// Everything that changes what this drive means for its letter - used by
    /// the apply step to tell a changed list drive from an unchanged one.
    /// </summary>
    public static string KeyFor(ListSourceSettings s, bool blocked)
        => $"Liste|{s.Letter}|{s.Slot}|{s.Label}|{s.AccessMode}" + (blocked ? "|blockiert" : "");

    public int Slot => _source.Settings.Slot;
    /// <summary>What the source last knew about its entries and key state.</summary>
    public IReadOnlyList<CollectionEntryOverview> Overview => _source.Overview;
    public string LastViewXml => _source.LastViewXml;

    /// <summary>
    /// Apply changed settings live, then let the source run once.
    /// </summary>
    public async Task ApplySettingsAsync(ListSourceSettings settings, Guid corr)
    {
        // Apply reports whether anything changed. An unchanged call logs and signals nothing but
        // still refreshes below.
        if (_source.Apply(settings))
        {
            Log(LogSeverity.Info, "Einstellungen geändert", "OK", _source.SettingsText + ".", corr);
            SettingsChanged();
        }
        // Refresh right away so the settings take effect without waiting
        // for the next scheduled scan.
        if (Drive != null)
            await RefreshAsync(corr, Token).ConfigureAwait(false);
    }
}
