using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Licensing;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>
/// Woher die Anmeldedaten der Mitarbeiter kommen: die Log-Analytics-Abfrage
/// oder der Download aus dem Entra-Portal.
/// </summary>
public interface IUsageSource
{
    string Name { get; }

    /// <summary>Tage, auf die die Quelle begrenzt ist; null ohne Begrenzung.</summary>
    int? MaxDays { get; }

    /// <summary>
    /// Wer wann erfolgreich angemeldet hat, jeder Benutzer einmal mit seinem
    /// letzten Anmeldezeitpunkt. Fehlgeschlagene Anmeldungen fehlen.
    /// </summary>
    Task<UsageRead> ReadUsersAsync(string appId, DateTimeOffset fromUtc,
                                   IProgress<UsageProgress>? progress, CancellationToken ct);

    /// <summary>Je Benutzer der Anmeldename mit dem letzten Anmeldezeitpunkt.</summary>
    Task<IReadOnlyList<NamedUser>> ReadNamesAsync(string appId, DateTimeOffset fromUtc, CancellationToken ct);

    /// <summary>Zuweisungen der App; null, wenn die Quelle sie nicht liefert.</summary>
    Task<AssignmentInfo?> ReadAssignmentsAsync(string appId, CancellationToken ct);
}

/// <summary>
/// Anmeldedaten aus einer vom Entra-Verwaltungsportal heruntergeladenen Datei,
/// ohne Mandant oder Anmeldung.
///
/// Die Datei reicht höchstens 30 Tage in die Vergangenheit.
/// </summary>
public sealed class PortalFileUsageSource : IUsageSource
{
    private string m_path;

    public PortalFileUsageSource(string path) { m_path = path; }

    public string Name => "Download der Anmeldeprotokolle aus dem Entra-Portal (" + Path.GetFileName(m_path) + ")";
    public int? MaxDays => 30;

    /// <summary>
    /// Erfolgreiche Anmeldungen der gesuchten App. Zeilen ohne App-Kennung
    /// zählen mit; Zeilen mit einer anderen oder ungültigen Kennung nicht.
    /// </summary>
    public Task<UsageRead> ReadUsersAsync(string appId, DateTimeOffset fromUtc,
                                          IProgress<UsageProgress>? progress, CancellationToken ct)
    {
        IReadOnlyList<SignInRecord> rows = LicenseUsageTool.ReadFile(m_path);
        // A GUID app ID is normalized to the "D" form, so case or braces do not affect matching. A
        // non-GUID ID is kept as given, and then only rows without an app ID can count.
        string wanted = LicenseUsageSettings.IsGuid(appId) ? Guid.Parse(appId).ToString("D") : appId;
        // User IDs are compared ignoring case. For repeated users only the latest sign-in time is
        // kept.
        var latest = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        foreach (SignInRecord r in rows)
        {
            // Failed sign-ins, rows without a user ID and rows before fromUtc are ignored.
            if (!r.Success || string.IsNullOrWhiteSpace(r.UserId) || r.TimeUtc < fromUtc) continue;
            if (!string.IsNullOrWhiteSpace(r.AppId))
            {
                if (!LicenseUsageSettings.IsGuid(r.AppId) || Guid.Parse(r.AppId).ToString("D") != wanted) continue;
            }
            if (!latest.TryGetValue(r.UserId, out DateTimeOffset t) || r.TimeUtc > t)
                latest[r.UserId] = r.TimeUtc;
        }
        // Wie weit die Datei zurückreicht, zeigt der älteste Eintrag.
        DateTimeOffset covered = rows.Count == 0 ? DateTimeOffset.UtcNow : rows.Min(r => r.TimeUtc);
        var users = latest.Select(u => new UserSeen(u.Key, u.Value)).ToList();
        // The read count covers every row in the file, including failures and other apps. Coverage
        // comes from the oldest row in the whole file and is never earlier than fromUtc. An empty
        // file counts as covered only from now.
        return Task.FromResult(new UsageRead(users, rows.Count, covered > fromUtc ? covered : fromUtc));
    }

    /// <summary>Die Datei führt Kennungen, keine Namen – also auch keine Namenssuche.</summary>
    public Task<System.Collections.Generic.IReadOnlyList<NamedUser>> ReadNamesAsync(string appId, DateTimeOffset fromUtc, CancellationToken ct)
        => throw new LicenseUsageException(LicenseUsageErrorKind.Configuration, "Aus einem Download werden keine Namen angezeigt.");

    /// <summary>Aus der Datei gehen keine Zuweisungen hervor.</summary>
    public Task<AssignmentInfo?> ReadAssignmentsAsync(string appId, CancellationToken ct) => Task.FromResult<AssignmentInfo?>(null);
}
