using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem;

/// <summary>Wie ein Kanal im Laufwerk erscheint.</summary>
public sealed record ChannelOverview(string Name, ChannelKind Kind, string FolderName, TeamEntryState State, string Reason);

/// <summary>Eine gefundene Gruppe mit ihren Kanälen, für den Einrichten-Dialog.</summary>
public sealed record TeamOverview(string TeamName, string GroupId, bool Archived, string FolderName,
    TeamEntryState State, string Reason, IReadOnlyList<ChannelOverview> Channels)
{
    /// <summary>Archiviertes Team: es bleibt sichtbar, ist aber read-only.</summary>
    public bool ReadOnly => Archived && State == TeamEntryState.Shown;
}

/// <summary>
/// Das <c>Teams</c>-Laufwerk: die Teams des Kontos als "Team / Kanal"-Ordner.
/// Die Auswahl lässt sich über <see cref="ApplySettingsAsync"/> ändern.
/// </summary>
public sealed class TeamsSession : CollectionSession
{
    private readonly TeamsSource _source;

    public const string ChannelPermissionHint = "Private und freigegebene Kanäle können "
        + "nicht gelesen werden: Der App-Registrierung fehlt die delegierte Berechtigung "
        + "Channel.ReadBasic.All (ergänzen mit tools\\Update-LorvaLinDriveAppPermissions.ps1). "
        + "Alle anderen Team-Ordner funktionieren normal.";

    public TeamsSession(TeamsSettings settings, MountServices services, string? blockedReason = null)
        : this(new TeamsSource(settings, services), settings, services, blockedReason) { }

    /// <summary>
    /// The private constructor lets one TeamsSource instance serve as the base's source and also be
    /// kept in _source.
    /// </summary>
    private TeamsSession(TeamsSource source, TeamsSettings settings, MountServices services, string? blockedReason)
        : base(source, settings.Letter, settings.DisplayName, settings.AccessMode, services,
               KeyFor(settings, blockedReason is not null), blockedReason, "teams-root", "team:", "channel:")
        => _source = source;

    public static string KeyFor(TeamsSettings settings, bool blocked)
        => $"Teams|{settings.Letter}|{settings.DisplayName}|{settings.AccessMode}" + (blocked ? "|blockiert" : "");

    public IReadOnlyList<TeamOverview> Overview => _source.Overview;

    /// <summary>Übernimmt eine neue Auswahl; bei eingehängtem Laufwerk mit Aktualisierung.</summary>
    public async Task ApplySettingsAsync(TeamsSettings settings, Guid corr)
    {
        // Logging and SettingsChanged happen only when Apply reports a change.
        if (_source.Apply(settings))
        {
            Log(LogSeverity.Info, "Filter geändert", "OK", _source.SettingsText + ".", corr);
            SettingsChanged();
        }
        // A mounted drive is refreshed even when the settings were unchanged.
        if (Drive is not null) await RefreshAsync(corr, Token).ConfigureAwait(false);
    }
}
