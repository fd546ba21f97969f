using System.Threading;
using System.Threading.Tasks;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Woran die Verbindungsprüfung misst.
/// </summary>
public interface IConnectionTarget
{
    /// <summary>Dauer und antwortender Microsoft-Knoten.</summary>
    Task<(double Ms, string? FrontDoor)> PingGraphAsync(CancellationToken ct);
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
    /// <summary>Ohne Ampel; ein Bericht nur mit solchen Punkten gilt als Grün.</summary>
    None,
    Info,
    Green,
    Yellow,
    Red
}
