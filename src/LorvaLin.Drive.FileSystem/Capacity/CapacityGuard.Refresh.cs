namespace LorvaLin.Drive.FileSystem.Capacity;

public sealed partial class CapacityGuard
{
    /// <summary>Mindestabstand zwischen zwei Abfragen des Volumens.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Liest freien Platz des Volumens, ungesendete Bytes und Profil-Raum neu ein; das seit dem letzten
    /// Stand Geschriebene ist darin enthalten. Ohne <paramref name="force"/> höchstens alle fünf Sekunden.
    /// </summary>
    public void Refresh(bool force)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        lock (_sync)
        {
            if (!force && now - _refreshedUtc < RefreshInterval) return;
            _refreshedUtc = now;
        }
        Interlocked.Exchange(ref _hostFree, _volume.FreeBytes(_hostPath));
        Interlocked.Exchange(ref _unsent, _unsentBytes());
        Interlocked.Exchange(ref _sinceRefresh, 0);
        Interlocked.Exchange(ref _profileRoomValue, Math.Max(0, _profileRoom()));
    }
}
