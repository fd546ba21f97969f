using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Persistence;
using LorvaLin.Drive.FileSystem.Write;
using LorvaLin.Drive.SharePoint;

namespace LorvaLin.Drive.Config.Services;

/// <summary>
/// Prüfungen gegen Microsoft 365 mit dem Konto des Benutzers: Anmeldung und Berechtigungen, SharePoint-Adressen,
/// SharePoint-Listen und die Vorschau der Sammellaufwerke. Ohne gespeicherte Anmeldung fragt die erste Prüfung
/// einmal interaktiv nach.
/// </summary>
public sealed class RemoteChecks
{
    /// <summary>Zwischenspeicher der aufgelösten Bibliotheken für die Vorschau (getrennt vom Journal des Agenten).</summary>
    private static readonly string PreviewDatabase = Path.Combine(Path.GetTempPath(), "LorvaLin.Drive-Vorschau.db");

    private readonly MsalTokenProvider? _tokens;
    private readonly GraphDriveService? _graph;
    private readonly IRemoteDriveService _remote;
    private readonly Func<IntPtr> _windowHandle;

    public RemoteChecks(string clientId, string tenantId, Func<IntPtr> windowHandle, LoginMethod method)
    {
        _windowHandle = windowHandle;
        _tokens = new MsalTokenProvider(clientId, tenantId, windowHandle, method);
        _tokens.Fallback += f => Fallback?.Invoke(f);
        _remote = _graph = new GraphDriveService(_tokens, null, 4, null);
    }

    /// <summary>Für Tests: Microsoft 365 über einen vorgegebenen Dienst, ohne Anmeldung.</summary>
    internal RemoteChecks(IRemoteDriveService remote)
    {
        _remote = remote;
        _windowHandle = () => IntPtr.Zero;
    }

    /// <summary>Die Windows-Anmeldung (WAM) ist ausgefallen; die Anmeldung läuft im Browser.</summary>
    public event Action<LoginFallback>? Fallback;

    /// <summary>Meldet an und liest aus den Zugriffstoken, welche der benötigten Berechtigungen erteilt sind.</summary>
    public async Task<LoginResult> TestLoginAsync(CancellationToken ct = default)
    {
        var (upn, graph) = await SignedIn(() => _tokens!.InspectTokenAsync(MsalTokenProvider.GraphResource, ct), ct);
        var scopes = RequiredPermissions.Graph.Select(p => new ScopeCheck("Microsoft Graph", p.Scope, p.Reason, graph.Contains(p.Scope))).ToList();
        var others = graph.Except(RequiredPermissions.Graph.Select(p => p.Scope)).ToList();
        var note = "";
        try
        {
            var root = new Uri(await _graph!.GetRootSiteUrlAsync(ct));
            var (_, sharePoint) = await _tokens!.InspectTokenAsync("https://" + root.Host, ct);
            scopes.AddRange(RequiredPermissions.SharePoint.Select(p => new ScopeCheck("SharePoint", p.Scope, p.Reason, sharePoint.Contains(p.Scope))));
        }
        catch (RemoteException e)
        {
            note = "SharePoint-Berechtigungen nicht geprüft: " + e.Message;
        }
        return new LoginResult(upn, scopes, others, note);
    }

    /// <summary>Löst eine SharePoint-Adresse auf: Website, Bibliothek, Ordner, Versionierung und eigene Schreibrechte.</summary>
    public async Task<UrlCheckResult> CheckUrlAsync(string url, CancellationToken ct = default)
    {
        var target = await SignedIn(() => _remote.ResolveAsync(url, ct), ct);
        string versioning;
        try
        {
            var v = await _remote.GetVersioningAsync(target, ct);
            versioning = !v.Enabled ? "ausgeschaltet"
                : v.MajorVersionLimit > 0 ? $"eingeschaltet (höchstens {v.MajorVersionLimit} Hauptversionen)" : "eingeschaltet";
        }
        catch (RemoteException e)
        {
            versioning = "unbekannt (" + e.Message + ")";
        }
        var write = await _remote.CanWriteAsync(target, ct) switch
        {
            true => "ja",
            false => "nein (nur lesen)",
            null => "unbekannt",
        };
        // Unter der Website: erst der Bibliotheksordner, dann der Ordner darin.
        var site = Uri.UnescapeDataString(new Uri(target.SiteUrl).AbsolutePath).Trim('/');
        var path = Uri.UnescapeDataString(new Uri(target.WebUrl).AbsolutePath).Trim('/');
        var below = path[Math.Min(path.Length, site.Length)..].Trim('/');
        var slash = below.IndexOf('/');
        return new UrlCheckResult(target.SiteUrl, target.DriveName ?? "", slash < 0 ? "(Stammordner)" : below[(slash + 1)..],
            target.WebUrl, target.DriveId, versioning, write);
    }

    /// <summary>Listen-Assistent: Titel einer Website.</summary>
    public Task<string> SiteTitleAsync(string siteUrl, CancellationToken ct = default) =>
        SignedIn(async () => await _remote.GetWebTitleAsync(siteUrl, ct) ?? "", ct);

    /// <summary>Listen-Assistent: die sichtbaren Listen einer Website.</summary>
    public Task<IReadOnlyList<RemoteList>> ListsAsync(string siteUrl, CancellationToken ct = default) =>
        SignedIn(() => _remote.GetListsAsync(siteUrl, ct), ct);

    /// <summary>Listen-Assistent: die sichtbaren Spalten einer Liste.</summary>
    public Task<IReadOnlyList<RemoteListField>> FieldsAsync(string siteUrl, string listId, CancellationToken ct = default) =>
        SignedIn(() => _remote.GetListFieldsAsync(siteUrl, listId, ct), ct);

    /// <summary>Vorschau der Teams-Automatik: dieselbe Abfrage und dieselben Filter wie im Agent, ohne einzubinden.</summary>
    public async Task<IReadOnlyList<TeamOverview>> PreviewTeamsAsync(TeamsSettings settings, CancellationToken ct = default)
    {
        await using var session = new TeamsSession(settings, Services());
        await SignedIn(() => session.RefreshAsync(Guid.NewGuid(), ct), ct);
        return session.Overview;
    }

    /// <summary>Vorschau der Website-Suche mit den Zählern der Bilanz.</summary>
    public async Task<SitePreview> PreviewSitesAsync(SiteSearchSettings settings, CancellationToken ct)
    {
        await using var session = new SiteSearchSession(settings, Services());
        await SignedIn(() => session.RefreshAsync(Guid.NewGuid(), ct), ct);
        var (found, shown, hidden) = session.Counts;
        return new SitePreview(session.Overview, found, hidden, shown, session.HiddenWithoutMembership);
    }

    /// <summary>Listen-Assistent: die Einträge, die der Agent für den angemeldeten Benutzer einbinden würde, und die CAML-Abfrage.</summary>
    public async Task<(IReadOnlyList<CollectionEntryOverview> Overview, string ViewXml)> PreviewListAsync(ListSourceSettings list, CancellationToken ct = default)
    {
        await using var session = new ListSession(list, Services());
        await SignedIn(() => session.RefreshAsync(Guid.NewGuid(), ct), ct);
        return (session.Overview, session.LastViewXml);
    }

    /// <summary>Was eine Sammlung für die Abfrage braucht; eine Vorschau bindet nichts ein, Lese-Cache,
    /// Verzeichnisspeicher und Upload-Warteschlange bleiben unbenutzt.</summary>
    private MountServices Services()
    {
        CacheDbContext.Initialize(PreviewDatabase);
        return new MountServices
        {
            Remote = _remote, Log = Quiet.Instance, EventLog = Quiet.Instance, JournalDatabase = PreviewDatabase,
            Notices = new NoticeBoard(), Cache = null!, Store = null!, Uploads = null!,
        };
    }

    /// <summary>Die Vorschau protokolliert nicht.</summary>
    private sealed class Quiet : IActivityLog, IEventLogWriter
    {
        public static readonly Quiet Instance = new();
        public bool DebugEnabled { get; set; }
        public void Write(LogEntry entry) { }
        public void SetUpn(string upn) { }
        public void Write(int eventId, LogSeverity severity, string message) { }
    }

    /// <summary>Führt den Aufruf aus; fehlt die gespeicherte Anmeldung, einmal interaktiv anmelden und wiederholen.</summary>
    private async Task<T> SignedIn<T>(Func<Task<T>> call, CancellationToken ct)
    {
        try
        {
            return await call();
        }
        catch (RemoteException e) when (e.Kind == RemoteErrorKind.LoginRequired && _tokens is not null)
        {
            await _tokens.SignInInteractiveAsync(_windowHandle(), ct);
            return await call();
        }
    }
}

/// <summary>Ergebnis der Vorschau der Website-Suche.</summary>
public sealed record SitePreview(IReadOnlyList<CollectionEntryOverview> Overview, int Found, int Hidden, int Shown, int HiddenWithoutMembership);
