namespace LorvaLin.Drive.Core.Remote;

/// <summary>Ergebnis von <see cref="IRemoteDriveService.GetDeltaAsync"/>.</summary>
/// <param name="FullResync">true, wenn der Server die Delta-Historie verworfen hat und der
/// Aufrufer einen vollständigen Neuaufbau starten soll (der Aufrufer setzt das Flag am Mount).</param>
public sealed record DeltaResult(
    IReadOnlyList<RemoteItem> Items,
    string DeltaLink,
    bool FullResync);

/// <summary>Versions-Einstellungen einer Dokumentbibliothek.</summary>
public sealed record VersioningInfo(bool Enabled, int MajorVersionLimit);

public sealed class RemoteException : Exception
{
    public RemoteException(RemoteErrorKind kind, string message,
        int? statusCode = null, Exception? innerException = null, string? errorCode = null)
        : base(message, innerException)
    {
        Kind = kind;
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public RemoteErrorKind Kind { get; }
    public int? StatusCode { get; }

    /// <summary>Graph-Fehlercode (error.code im JSON-Body), <c>null</c> wenn kein Body vorlag.</summary>
    public string? ErrorCode { get; }

    /// <summary>Kurzer Text für die Log-Zeile: Status und Graph-Code.</summary>
    public string ShortText => StatusCode is { } s
        ? $"{s}{(ErrorCode is null ? "" : " " + ErrorCode)}"
        : ErrorCode ?? Kind.ToString();
}

/// <summary>Ergebnis eines bytegenauen Seitenzugriffs (<see cref="IRemoteDriveService.DownloadRangeAsync"/>).</summary>
public sealed record RemoteRange(string ETag, long Size, string QuickXorHash, long BytesWritten);

/// <summary>Microsoft 365 Graph bzw. SharePoint REST nach Login.</summary>
public interface IRemoteDriveService
{
    Task<RemoteTarget> ResolveAsync(string browserUrl, CancellationToken ct);
    Task<DeltaResult> GetDeltaAsync(string driveId, string? deltaLink, CancellationToken ct);
    Task<RemoteItem> GetItemAsync(string driveId, string itemId, CancellationToken ct);

    Task<string> DownloadAsync(string driveId, string itemId, Stream destination, IProgress<long>? progress, CancellationToken ct);

    /// <summary>Ob die Bibliothek Versionen behält und mit welchem Grenzwert.</summary>
    Task<VersioningInfo> GetVersioningAsync(RemoteTarget target, CancellationToken ct);

    /// <summary>Bytegenaue Seite: GET /content mit Range. Ohne eigene Umsetzung nicht unterstützt.</summary>
    Task<RemoteRange> DownloadRangeAsync(string driveId, string itemId, string expectedETag,
        long offset, long length, Stream destination, CancellationToken ct)
        => throw new NotSupportedException("Bereichs-Download nicht unterstützt.");

    // ---------- Browser-Navigation ----------

    /// <summary>Für den Modus „Teams": Teams, die der Benutzer besitzt oder in denen er Mitglied ist.</summary>
    Task<IReadOnlyList<RemoteTeam>> GetJoinedTeamsAsync(CancellationToken ct);

    Task<RemoteTarget> ResolveGroupDriveAsync(string groupId, CancellationToken ct);

    /// <summary>Stapelform zu <see cref="ResolveGroupDriveAsync"/>. Rückgabe positionsweise zu
    /// <paramref name="groupIds"/>: je Team eine Erfolgs- oder eine Fehler-Einheit (einzelne Fehler isoliert).</summary>
    Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveGroupDrivesAsync(IReadOnlyList<string> groupIds, CancellationToken ct);

    /// <summary>Kanäle je Team, Rückgabe positionsweise zu <paramref name="groupIds"/>
    /// (eine Einheit je Team; ein Fehler isoliert sie).</summary>
    Task<IReadOnlyList<RemoteResult<IReadOnlyList<RemoteChannel>>>> GetTeamChannelsAsync(
        IReadOnlyList<string> groupIds, CancellationToken ct);

    /// <summary>Stapelform zu Paaren (GroupId, ChannelId). Positionsweise nach (GroupId, ChannelId);
    /// ein Fehler bei einem Paar ist nur dort ein Fehler.</summary>
    Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveChannelFoldersAsync(
        IReadOnlyList<(string GroupId, string ChannelId)> channels, CancellationToken ct);

    /// <summary>Eigenes OneDrive des angemeldeten Benutzers (Ziel „Mein OneDrive").</summary>
    Task<MyDrive> ResolveMyDriveAsync(CancellationToken ct);

    /// <summary>Kinder eines Ordners, seitenweise (Browser, Rekursion, "Alles laden").
    /// <paramref name="onPage"/> erhält jede Zwischenseite — der aufrufende Browser-Knoten
    /// aktualisiert damit den Inhalt noch WÄHREND die Listung läuft.</summary>
    Task<IReadOnlyList<RemoteItem>> ListChildrenAsync(string driveId, string folderId,
        Action<IReadOnlyList<RemoteItem>>? onPage, CancellationToken ct);

    Task<RemoteItem> CreateFolderAsync(string driveId, string parentId, string name, CancellationToken ct);

    /// <summary>Volle Hochladung (Session); Rückgabe: Remote‑Zustand inkl. ETag.</summary>
    Task<RemoteItem> UploadAsync(UploadRequest request, Stream content,
        IUploadSessionStore session, IProgress<long>? progress, CancellationToken ct);

    Task<RemoteItem> MoveAsync(string driveId, string itemId, string newParentId, string newName, CancellationToken ct);
    Task DeleteAsync(string driveId, string itemId, string? ifMatch, CancellationToken ct);

    // ---------- Kollisionsabfragen (Remote‑Operationen) ----------

    /// <summary>Abgelegtes Kind nach Name, null bei fehlendem Kind.</summary>
    Task<RemoteItem?> GetChildAsync(string driveId, string parentId, string name, CancellationToken ct);

    /// <summary>true wenn ein Ordner mindestens ein Kind hat.</summary>
    Task<bool> HasChildrenAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>Versionsbezeichnung eines Objekts (null, wenn keine geliefert wird).</summary>
    Task<string?> GetVersionLabelAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>Verbleibendes Kontingent in Bytes (null, wenn der Server keine Kontingent-Angabe liefert).</summary>
    Task<long?> GetQuotaRemainingAsync(string driveId, CancellationToken ct)
        => Task.FromResult<long?>(null);

    /// <summary>Schreibbarkeitssonde je Zielort: true=schreibbereit, false=nicht schreibbar,
    /// null=unbestimmt.</summary>
    Task<bool?> CanWriteAsync(RemoteTarget target, CancellationToken ct)
        => Task.FromResult<bool?>(null);

    Task<string?> CancelUploadSessionAsync(string uploadUrl) => Task.FromResult<string?>(null);

    // ---------- Sites-Modus: Sites, Teams, Listen ----------

    Task<SiteSearchResult> SearchSitesAsync(Configuration.SiteTypes types, CancellationToken ct)
        => throw new NotSupportedException();

    Task<IReadOnlyList<RemoteResult<RemoteTarget>>> ResolveSiteDrivesAsync(IReadOnlyList<string> siteIds, CancellationToken ct)
        => throw new NotSupportedException();

    Task<IReadOnlyList<RemoteTarget>> GetSiteLibrariesAsync(string siteId, CancellationToken ct)
        => throw new NotSupportedException();

    Task<IReadOnlySet<string>> GetMyGroupIdsAsync(CancellationToken ct)
        => throw new NotSupportedException();

    Task<bool> IsSiteMemberAsync(string siteUrl, CancellationToken ct)
        => throw new NotSupportedException();

    Task<RemoteTarget> ResolveEntryUrlAsync(string url, CancellationToken ct)
        => throw new NotSupportedException();

    Task<string?> GetWebTitleAsync(string siteUrl, CancellationToken ct) => throw new NotSupportedException();

    Task<IReadOnlyList<RemoteList>> GetListsAsync(string siteUrl, CancellationToken ct) => throw new NotSupportedException();

    Task<RemoteList> GetListAsync(string siteUrl, string list, CancellationToken ct) => throw new NotSupportedException();

    Task<IReadOnlyList<RemoteListField>> GetListFieldsAsync(string siteUrl, string listId, CancellationToken ct)
        => throw new NotSupportedException();

    Task<ListQueryResult> QueryListItemsAsync(ListQuery query, CancellationToken ct)
        => throw new NotSupportedException();
}

public sealed record SiteSearchResult(IReadOnlyList<RemoteSite> Sites, bool Truncated, string Query);

public sealed record RemoteSite(string Id, string Title, string Url, string WebTemplate, string GroupId, LorvaLin.Drive.Core.Configuration.SiteTypes? Type, string? ExcludedReason = null);
