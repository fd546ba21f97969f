using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem.Capacity;

/// <summary>
/// Benutzer-Kontingent je Website, zeitweise zwischengespeichert. Der Abruf darf das
/// Anlegen von Dateien nie spürbar verzögern; daher kehrt jeder Abruf sofort zurück,
/// und die Erhebung läuft in deduplizierten Hintergrund-Tasks.
/// </summary>
public sealed class QuotaCache
{
    private readonly IRemoteDriveService _remote;
    private readonly TimeSpan _maxAge;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long? remaining, DateTime at)> _values
        = new(StringComparer.Ordinal);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task> _refreshing
        = new(StringComparer.Ordinal);

    public QuotaCache(IRemoteDriveService remote, TimeSpan? maxAge = null)
    {
        _remote = remote;
        _maxAge = maxAge ?? TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Verbleibendes Kontingent der Website: null, falls unbekannt oder unbegrenzt
    /// (dann läuft alles wie ohne Kontingent); löst bei Bedarf eine Erhebung aus.
    /// </summary>
    public long? Remaining(string driveId)
    {
        bool have = _values.TryGetValue(driveId, out var entry);
        if (!have || DateTime.UtcNow - entry.at > _maxAge)
            _ = Refresh(driveId);
        return have ? entry.remaining : null;
    }

    /// <summary>Zieht aus dem bekannten Kontingent ab, damit kurz aufeinander folgende Vorgänge konsistent bleiben.</summary>
    public void Consumed(string driveId, long bytes)
    {
        if (_values.TryGetValue(driveId, out var entry) && entry.remaining.HasValue)
            _values[driveId] = (entry.remaining.Value - bytes, entry.at);
    }

    /// <summary>Erhebung im Hintergrund (höchstens eine je Website gleichzeitig); Fehlschlag merkt sich den Zeitpunkt.</summary>
    public Task Refresh(string driveId)
    {
        var id = driveId;
        Task task = null!;
        var start = new Task<Task>(async () =>
        {
            try
            {
                var remaining = await _remote.GetQuotaRemainingAsync(id, CancellationToken.None).ConfigureAwait(false);
                _values[id] = (remaining, DateTime.UtcNow);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _values.AddOrUpdate(id, _ => (null, DateTime.UtcNow), (_, old) => (old.remaining, DateTime.UtcNow));
            }
            finally
            {
                _refreshing.TryRemove(new KeyValuePair<string, Task>(id, task));
            }
        });
        task = start.Unwrap();
        var existing = _refreshing.GetOrAdd(id, task);
        if (ReferenceEquals(existing, task))
            start.Start(TaskScheduler.Default);
        return existing;
    }
}
