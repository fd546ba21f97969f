/*
 * Reads who signed in to an app from a Log Analytics workspace by posting KQL queries over the
 * interactive and non-interactive sign-in tables to the workspace query endpoint, with a bearer
 * token from the token provider. ReadUsersAsync first runs a coverage query to learn how far back
 * the data reaches, then a count query that yields one row per user with the latest successful
 * sign-in. ReadNamesAsync runs the names query the same way. Every query goes through QueryAsync,
 * which turns transport failures and non-200 statuses into LicenseUsageException and returns the
 * first result table's rows as cloned JSON cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Licensing;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>
/// Mitarbeiterzahlen aus dem Log-Analytics-Arbeitsbereich: die Tabellen
/// SigninLogs und AADNonInteractiveUserSignInLogs, ohne Begrenzung der Tage.
/// </summary>
public sealed class LogAnalyticsUsageSource : HttpUsageSourceBase, IUsageSource
{
    /// <summary>
    /// QueryAsync appends the normalized workspace GUID and "/query" to this base.
    /// </summary>
    public const string Endpoint = "https://api.loganalytics.azure.com/v1/workspaces/";

    private ITokenProvider m_tokens;
    /// <summary>
    /// Kept as passed in and checked only when a query URL is built, so a bad id fails at the first
    /// query, not in the constructor.
    /// </summary>
    private string m_workspaceId;

    public LogAnalyticsUsageSource(ITokenProvider tokens, string workspaceId,
                                   HttpMessageHandler? handler = null,
                                   Func<TimeSpan, CancellationToken, Task>? delay = null) : base(handler, delay)
    {
        m_tokens = tokens;
        m_workspaceId = workspaceId;
    }

    public string Name => "Log Analytics (SigninLogs, AADNonInteractiveUserSignInLogs)";
    /// <summary>
    /// No day limit; how far the data really reaches is measured by the coverage query in
    /// ReadUsersAsync.
    /// </summary>
    public int? MaxDays => null;

    private string Workspace
    {
        get
        {
            // Runs on every access; an id accepted here is re-emitted by Guid.Parse in the
            // lowercase, hyphenated "D" form, so braces or upper case in the setting do not change
            // the URL.
            if (!LicenseUsageSettings.IsGuid(m_workspaceId))
                throw new LicenseUsageException(LicenseUsageErrorKind.Configuration, "Die Workspace-ID ist keine GUID.");
            return Guid.Parse(m_workspaceId).ToString("D");
        }
    }

    /// <summary>Die Anfrage, aus der die Zählung gelesen wird: jeder Benutzer einmal, mit seinem letzten erfolgreichen Anmeldezeitpunkt.</summary>
    public static string CountQuery(string appId, DateTimeOffset from) => Base(HttpUsageSourceBase.AppGuid(appId), from) + " | summarize LastSignIn = max(TimeGenerated) by UserId";

    /// <summary>Anfrage der Namen: je Benutzer der letzte Anmeldename mit seinem Zeitpunkt.</summary>
    public static string NamesQuery(string appId, DateTimeOffset from) => Base(HttpUsageSourceBase.AppGuid(appId), from) + " | summarize arg_max(TimeGenerated, UserPrincipalName) by UserId"
            + " | project UserPrincipalName, TimeGenerated";

    /// <summary>
    /// Shared filter for the count and names queries: the start time is written in UTC to the
    /// second with invariant culture, the app id goes in as a quoted literal, and success means
    /// ResultType '0' or a case-insensitive (=~) match on 'Success'.
    /// </summary>
    private static string Base(string app, DateTimeOffset from)
        => "union SigninLogs, AADNonInteractiveUserSignInLogs"
         + " | where TimeGenerated >= datetime(" + from.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) + ")"
         + " | where AppId == '" + app + "'"
         + " | where ResultType == '0' or ResultType =~ 'Success'";

    /// <summary>Ältester Zeitstempel der beiden Tabellen: solange dort nur Einträge ab einem gewissen Datum vorliegen, kann der gewählte Zeitraum nicht gelten.</summary>
    public static string CoverageQuery(DateTimeOffset from)
        => "union SigninLogs, AADNonInteractiveUserSignInLogs"
         + " | where TimeGenerated >= datetime(" + from.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) + ")"
         + " | summarize Earliest = min(TimeGenerated), Rows = count()";

    /// <summary>
    /// Sends the query as JSON {"query": ...} and hands SendAsync a factory rather than one
    /// request, so each send gets a new HttpRequestMessage, which can be sent only once.
    /// </summary>
    private async Task<List<JsonElement[]>> QueryAsync(string kql, CancellationToken ct)
    {
        using HttpClient http = Client();
        string token = await m_tokens.GetTokenAsync(TokenAudience.LogAnalytics, ct).ConfigureAwait(false);
        string url = Endpoint + Workspace + "/query";
        string json = JsonSerializer.Serialize(new { query = kql });
        HttpStatusCode status;
        string text;
        try
        {
            (status, text) = await SendAsync(http, () =>
                new HttpRequestMessage(HttpMethod.Post, url)
                { Content = new StringContent(json, Encoding.UTF8, "application/json") }, token, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // Kommt keine Verbindung zustande, gilt dieselbe Meldung wie bei einer Fehlantwort.
            throw new LicenseUsageException(LicenseUsageErrorKind.WorkspaceUnreachable,
                "Der Log-Analytics-Arbeitsbereich ist nicht erreichbar. Stimmt die Workspace-ID? "
                + "Das Konto bzw. die App braucht auf dem Arbeitsbereich die Rolle „Log Analytics-Leser“ (oder „Leser“), "
                + "die App-Registrierung die Berechtigung „Log Analytics API“, Data.Read. "
                + "Exportiert der Tenant die Tabellen SigninLogs und AADNonInteractiveUserSignInLogs dorthin (Entra-Diagnoseeinstellungen)?");
        }
        // A 401 becomes Login so a rejected token is not reported as a wrong workspace; any other
        // non-200 status, such as 403 or 404, becomes WorkspaceUnreachable with the status number
        // appended.
        if (status == HttpStatusCode.Unauthorized)
            throw new LicenseUsageException(LicenseUsageErrorKind.Login, "Log Analytics hat die Anmeldung abgelehnt (401).");
        if (status != HttpStatusCode.OK)
            throw new LicenseUsageException(LicenseUsageErrorKind.WorkspaceUnreachable,
                "Der Log-Analytics-Arbeitsbereich ist nicht erreichbar. Stimmt die Workspace-ID? "
                + "Das Konto bzw. die App braucht auf dem Arbeitsbereich die Rolle „Log Analytics-Leser“ (oder „Leser“), "
                + "die App-Registrierung die Berechtigung „Log Analytics API“, Data.Read. "
                + "Exportiert der Tenant die Tabellen SigninLogs und AADNonInteractiveUserSignInLogs dorthin (Entra-Diagnoseeinstellungen)? (HTTP " + (int)status + ")");

        using JsonDocument doc = JsonDocument.Parse(text);
        var rows = new List<JsonElement[]>();
        // Only the first table is read; a response without tables, with an empty tables array, or
        // without a rows array yields an empty list instead of an error.
        if (doc.RootElement.TryGetProperty("tables", out JsonElement tables) && tables.ValueKind == JsonValueKind.Array
            && tables.GetArrayLength() > 0
            && tables[0].TryGetProperty("rows", out JsonElement data) && data.ValueKind == JsonValueKind.Array)
        {
            // Cells are cloned because the JsonDocument is disposed when this method returns; the
            // clones stay valid for the callers.
            foreach (JsonElement r in data.EnumerateArray())
                rows.Add(r.EnumerateArray().Select(c => c.Clone()).ToArray());
        }
        return rows;
    }

    /// <summary>
    /// Only JSON strings qualify; a timestamp without an offset is taken as UTC and the result is
    /// converted to UTC, while null or numeric cells fail with t left at default.
    /// </summary>
    private static bool TryTime(JsonElement e, out DateTimeOffset t)
    {
        t = default;
        return e.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t);
    }

    public async Task<UsageRead> ReadUsersAsync(string appId, DateTimeOffset fromUtc,
                                                IProgress<UsageProgress>? progress, CancellationToken ct)
    {
        // Example: asking for 90 days back when the workspace holds only 30 days moves covered to
        // the earliest entry 30 days back. The empty-table check after it runs last, so a zero
        // count, a missing count cell or no row overrides that and sets covered to now.
        DateTimeOffset covered = fromUtc;
        List<JsonElement[]> cov = await QueryAsync(CoverageQuery(fromUtc), ct).ConfigureAwait(false);
        if (cov.Count > 0 && TryTime(cov[0][0], out DateTimeOffset earliest) && earliest > fromUtc)
            covered = earliest; // die Tabelle beginnt erst hier
        // Leere Tabellen: abgedeckt ist nichts.
        if (cov.Count == 0 || cov[0].Length < 2 || cov[0][1].ValueKind != JsonValueKind.Number || cov[0][1].GetInt64() == 0)
            covered = DateTimeOffset.UtcNow;

        // Eine Anfrage liefert Benutzer und letzten Anmeldezeitpunkt zusammen.
        progress?.Report(new UsageProgress(1, 0, "Log Analytics: Abdeckung ermittelt"));
        // Runs with the requested fromUtc, not with covered, so the filter window is unchanged
        // even when coverage is shorter.
        List<JsonElement[]> rows = await QueryAsync(CountQuery(appId, fromUtc), ct).ConfigureAwait(false);
        var users = new List<UserSeen>();
        foreach (JsonElement[] row in rows)
        {
            // Rows without a non-empty string id or a parseable time are skipped, so users.Count
            // can be lower than the number of rows returned.
            if (row.Length < 2 || row[0].ValueKind != JsonValueKind.String) continue;
            string? id = row[0].GetString();
            if (id is { Length: > 0 } && TryTime(row[1], out DateTimeOffset last))
                users.Add(new UserSeen(id, last));
        }
        progress?.Report(new UsageProgress(2, users.Count, $"Log Analytics: {users.Count} Benutzer gelesen"));
        return new UsageRead(users, users.Count, covered);
    }


    public async Task<IReadOnlyList<NamedUser>> ReadNamesAsync(string appId, DateTimeOffset fromUtc, CancellationToken ct)
    {
        List<JsonElement[]> rows = await QueryAsync(NamesQuery(appId, fromUtc), ct).ConfigureAwait(false);
        // Column order follows the projection in NamesQuery: r[0] is the name, r[1] the time.
        // TryTime runs twice, once to filter and once to get the value; a missing or non-string
        // name becomes "(ohne UPN)", and sorting is ordinal and case-insensitive.
        return rows.Where(r => r.Length >= 2 && TryTime(r[1], out _))
                   .Select(r => { TryTime(r[1], out DateTimeOffset t); return new NamedUser(r[0].ValueKind == JsonValueKind.String ? r[0].GetString() ?? "(ohne UPN)" : "(ohne UPN)", t); })
                   .OrderBy(n => n.UserPrincipalName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// This source reads no assignments and always completes with null.
    /// </summary>
    public Task<AssignmentInfo?> ReadAssignmentsAsync(string appId, CancellationToken ct) => Task.FromResult<AssignmentInfo?>(null);
}
