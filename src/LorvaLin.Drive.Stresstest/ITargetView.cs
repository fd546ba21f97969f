using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// Lese-/Verifikations-Sicht auf das Wurzelverzeichnis, in dem der Test seine Daten ablegt.
/// Ihre enge Oberflaeche (Auflisten, Herunterladen) deckt genau das ab, was die Verifikation braucht.
/// </summary>
internal interface ITargetView
{
    Task<Dictionary<string, TargetEntry>> ListAsync(CancellationToken ct);

    /// <summary>
    /// Copies the content of one listed entry to the local path destination, where verification can
    /// compare it.
    /// </summary>
    Task DownloadAsync(TargetEntry entry, string destination, CancellationToken ct);
}
