/*
 * Builds a site-search mount on top of CollectionSession, which gets the letter, display name,
 * access mode, session key, blocked reason and three identifier prefixes from the settings. The
 * public constructor creates the SiteSearchSource and hands it to the private one, so the base
 * class and _source share one instance. Overview and counts are read straight from that source.
 */
using System;
using System.Threading.Tasks;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.FileSystem;

/// <summary>Laufzeitmodell eines „Websites durchsuchen"-Mounts; Aufzählungslogik und
/// Tree-Replace aus <see cref="CollectionSession"/> (gemeinsam mit den Bibliotheken).
/// Einstellungswechsel über <see cref="ApplySettingsAsync"/>.</summary>
public sealed class SiteSearchSession : CollectionSession
{
    private readonly SiteSearchSource _source;

    public SiteSearchSession(SiteSearchSettings settings, MountServices services, string? blockedReason = null)
        : this(new SiteSearchSource(settings, services), settings, services, blockedReason) { }

    private SiteSearchSession(SiteSearchSource source, SiteSearchSettings settings, MountServices services, string? blockedReason)
        : base(source, settings.Letter, settings.DisplayName, settings.AccessMode, services,
               KeyFor(settings, blockedReason is not null), blockedReason,
               "sites-root", "site:", "lib:")
        => _source = source;

    /// <summary>
    /// For example, letter S, name Sites, blocked true gives
    /// "Websites|S|Sites|&lt;AccessMode&gt;|blockiert", so the key changes whenever any of these
    /// fields or the blocked state changes.
    /// </summary>
    public static string KeyFor(SiteSearchSettings s, bool blocked)
        => $"Websites|{s.Letter}|{s.DisplayName}|{s.AccessMode}" + (blocked ? "|blockiert" : "");

    public System.Collections.Generic.IReadOnlyList<CollectionEntryOverview> Overview => _source.Overview;
    public (int Entries, int Storages, int Fingerprint) Counts => _source.Counts;
    public int HiddenWithoutMembership => _source.HiddenWithoutMembership;

    public async Task ApplySettingsAsync(SiteSearchSettings settings, Guid corr)
    {
        // The log entry and SettingsChanged happen only when Apply returns true.
        if (_source.Apply(settings))
        {
            Log(LogSeverity.Info, "Einstellungen geändert", "OK", _source.SettingsText + ".", corr);
            SettingsChanged();
        }
        // This refresh runs whatever Apply returned, but only while Drive is set.
        if (Drive is not null) await RefreshAsync(corr, Token).ConfigureAwait(false);
    }
}
