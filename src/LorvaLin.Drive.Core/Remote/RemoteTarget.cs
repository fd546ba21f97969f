namespace LorvaLin.Drive.Core.Remote;

/// <summary>Eine aufgelöste Dokumentbibliothek bzw. ein Ordner darin als Laufwerksziel.</summary>
public sealed record RemoteTarget
{
    public required string DriveId { get; init; }
    public required string RootItemId { get; init; }
    public required string WebUrl { get; init; }
    public required string SiteUrl { get; init; }
    public string? ListId { get; init; }
    public string? DriveName { get; init; }
}

/// <summary>Ein Element (Datei oder Ordner) einer Bibliothek, wie Graph es liefert.</summary>
public sealed record RemoteItem
{
    public required string ItemId { get; init; }
    public string? ParentId { get; init; }
    public string Name { get; init; } = "";
    public bool IsFolder { get; init; }
    public bool IsRoot { get; init; }
    public long Size { get; init; }
    public string? ETag { get; init; }
    public string? CTag { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public bool Deleted { get; init; }
    public string? LastModifiedById { get; init; }
    public string? QuickXorHash { get; init; }
}

/// <summary>Ergebnis einer Einheit aus einer Stapelabfrage: Wert oder Fehler.</summary>
public sealed record RemoteResult<T>(string Key, T? Value, RemoteException? Error) where T : class;

/// <summary>Ein Team des Benutzers.</summary>
public sealed record RemoteTeam(string GroupId, string DisplayName, bool IsArchived);

/// <summary>Ein Kanal eines Teams; <paramref name="Incoming"/>: von einem anderen Team freigegeben.</summary>
public sealed record RemoteChannel(string Id, string DisplayName, ChannelKind Kind, bool Incoming);

/// <summary>Eigenes OneDrive des angemeldeten Kontos.</summary>
public sealed record MyDrive(RemoteTarget Target, RemoteItem Root, string? DisplayName, string? Upn);

/// <summary>Nachrangige Zugriffe (Hintergrundabgleich) für den laufenden Ablauf kennzeichnen.</summary>
public static class RemotePriority
{
    private static readonly AsyncLocal<bool> Current = new();

    /// <summary>Kennzeichnet den Ablauf bis zum Dispose als nachrangig.</summary>
    public static IDisposable Background()
    {
        bool previous = Current.Value;
        Current.Value = true;
        return new Scope(previous);
    }

    private sealed class Scope(bool previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
