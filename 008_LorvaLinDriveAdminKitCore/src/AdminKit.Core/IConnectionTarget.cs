using System.Threading;
using System.Threading.Tasks;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Woran die Verbindungsprüfung misst.
/// </summary>
public interface IConnectionTarget
{
    /// <summary>Dauer und Organisation.</summary>
    Task<(double Ms, string Org)> PingGraphAsync(CancellationToken ct);
    /// <summary>SharePoint-Zugriff selbst, nicht nur sein Token.</summary>
    Task<double> PingSharePointAsync(CancellationToken ct);
    Task<double> PingLoginAsync(CancellationToken ct);
    Task<double> UploadAsync(string name, byte[] content, CancellationToken ct);
    Task<double> DownloadAsync(string name, CancellationToken ct);
    int Throttled { get; }
    Task CleanupAsync(CancellationToken ct);
}

/// <summary>Ampelfarbe der Aufstellung: neutral oder Grün, Gelb, Rot.</summary>
public enum Light
{
    Info,
    Green,
    Yellow,
    Red
}
