using System.Globalization;
using System.Text;
using System.Text.Json;
using LorvaLin.Drive.Core;

namespace LorvaLin.Drive.Licensing;

/// <summary>Ein einzelner Anmeldevorgang aus den Entra-ID-Sign-in-Protokollen (eine Zeile des CSV-/JSON-Exports).</summary>
public sealed record SignInRecord(
    DateTimeOffset TimeUtc, string UserId, string? AppId, string? TenantId, bool Success);

/// <summary>Ergebnis der Zählung der Benutzer mit tatsächlicher Anmeldung.</summary>
public sealed record UsageResult
{
    /// <summary>Anzahl verschiedener Benutzer mit erfolgreicher Anmeldung im Zeitfenster.</summary>
    public required int DistinctUsers { get; init; }

    /// <summary>Lizenzierte Arbeitsplätze; <c>null</c> bedeutet unbegrenzt.</summary>
    public int? Seats { get; init; }

    /// <summary>Zeitfenster in Tagen (Standard <see cref="NamedUserUsage.DefaultDays"/>).</summary>
    public required int Days { get; init; }

    public required DateTimeOffset FromUtc { get; init; }

    public required DateTimeOffset ToUtc { get; init; }

    /// <summary>Anzahl der ausgewerteten Zeilen.</summary>
    public required int RecordsRead { get; init; }

    /// <summary>Davon innerhalb des Fensters, erfolgreich und app-/mandantenpassend.</summary>
    public required int RecordsCounted { get; init; }

    /// <summary>Ältestes gezähltes Ereignis.</summary>
    public DateTimeOffset? OldestCountedUtc { get; init; }

    /// <summary>Herkunftshinweis („Export vom …, 128 Zeilen“ bzw. „Microsoft Graph, letzte 30 Tage“).</summary>
    public string Source { get; init; } = "";

    /// <summary>Überschreitet die tatsächliche Nutzung eine begrenzte Arbeitsplatzzahl?</summary>
    public bool Exceeded => Seats is { } s && DistinctUsers > s;
}

/// <summary>
/// Zählung der Benutzer mit tatsächlicher Anmeldung aus den Sign-in-Protokollen von Microsoft Entra ID:
/// Einlesen der exportierten Anmeldeprotokolle als CSV (deutsch oder englisch benannte Spalten) oder
/// JSON-Array, auch vom Microsoft-Graph-Abruf.
/// </summary>
public static class NamedUserUsage
{
    /// <summary>Standard-Zählfenster in Tagen.</summary>
    public const int DefaultDays = 30;

    private static readonly string[] DateColumns = ["Date (UTC)", "Datum (UTC)", "createdDateTime", "Date", "Datum"];
    private static readonly string[] UserColumns =
        ["User ID", "Benutzer-ID", "userId", "Benutzer-ID (Objekt-ID)"];
    private static readonly string[] AppColumns =
        ["Application ID", "Anwendungs-ID", "appId", "App-ID"];
    private static readonly string[] TenantColumns =
        ["Resource tenant ID", "Ressourcenmandanten-ID", "Resource Tenant ID", "Home tenant ID", "Startmandanten-ID",
         "resourceTenantId", "homeTenantId"];
    private static readonly string[] StatusColumns = ["Status", "status"];
    private static readonly string[] ErrorColumns = ["Sign-in error code", "Anmeldefehlercode", "errorCode"];

    /// <summary>
    /// Zählt die erfolgreichen Anmeldungen nach <c>(Mandant, Benutzer)</c> innerhalb des Fensters.
    /// Aufrufe ohne Benutzerzuordnung (<see cref="SignInRecord.UserId"/> leer) zählen <b>nicht</b>,
    /// Mehrfach- und Mehrgeräte-Anmeldungen desselben Benutzers im Mandanten einfach.
    /// </summary>
    public static UsageResult Count(
        IEnumerable<SignInRecord> records, string appId, IReadOnlyCollection<string>? tenantIds,
        int? seats, DateTimeOffset now, int days = DefaultDays, string source = "")
    {
        var from = now.AddDays(-days);
        // Blank entries are dropped. If all entries are blank, the scope is empty and no tenant
        // filtering applies.
        var scope = tenantIds?.Where(t => !string.IsNullOrWhiteSpace(t)).Select(Norm).ToHashSet() ?? [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var read = 0;
        var counted = 0;
        DateTimeOffset? oldest = null;
        foreach (var r in records)
        {
            read++;
            // The window is inclusive at both ends, and events up to 5 minutes after now still
            // count. With days = 30, only events from now minus 30 days onward pass.
            if (!r.Success || string.IsNullOrWhiteSpace(r.UserId)
                || r.TimeUtc < from || r.TimeUtc > now.AddMinutes(5))
                continue;
            // Anmeldungen an fremden Apps zählen nicht; Zeilen ohne App-ID schon.
            if (!string.IsNullOrWhiteSpace(r.AppId)
                && !string.Equals(Norm(r.AppId), Norm(appId), StringComparison.Ordinal))
                continue;
            // Rows without a tenant ID pass the scope check, and an empty scope admits every
            // tenant.
            if (scope.Count > 0 && !string.IsNullOrWhiteSpace(r.TenantId) && !scope.Contains(Norm(r.TenantId)))
                continue;
            counted++;
            // The key includes the tenant, so one user signing in under two tenants counts twice.
            // A row without a tenant keys as "|user", which is separate from the same user with a
            // tenant.
            seen.Add(Norm(r.TenantId ?? "") + "|" + Norm(r.UserId));
            if (oldest is null || r.TimeUtc < oldest) oldest = r.TimeUtc;
        }
        return new UsageResult
        {
            DistinctUsers = seen.Count, Seats = seats, Days = days,
            FromUtc = from, ToUtc = now, RecordsRead = read, RecordsCounted = counted,
            OldestCountedUtc = oldest, Source = source,
        };
    }

    /// <summary>GUIDs unabhängig von Groß-/Kleinschreibung gleich behandeln, alles andere kleingeschrieben.</summary>
    private static string Norm(string v) =>
        Guid.TryParse(v.Trim(), out var g) ? g.ToString("D") : v.Trim().ToLowerInvariant();

    /// <summary>Liest ein JSON-Array von Anmeldeereignissen (auch das Graph-Format <c>{ "value": [...] }</c>).</summary>
    public static IReadOnlyList<SignInRecord> ParseJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // If the root is an object without "value", the default element is used, which is not an
        // array, so the result is an empty list. A root that is neither an array nor an object
        // makes TryGetProperty throw.
        var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement
            : doc.RootElement.TryGetProperty("value", out var v) ? v : default;
        var list = new List<SignInRecord>();
        if (arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in arr.EnumerateArray())
        {
            // Entries with a missing or unparseable date are skipped here, so Count never sees
            // them in RecordsRead.
            if (!TryDate(Str(e, "createdDateTime"), out var time)) continue;
            // A missing status or errorCode means success. A non-number errorCode means failure. A
            // number that does not fit an Int32 makes GetInt32 throw.
            var ok = !e.TryGetProperty("status", out var st) || !st.TryGetProperty("errorCode", out var ec)
                     || (ec.ValueKind == JsonValueKind.Number && ec.GetInt32() == 0);
            list.Add(new SignInRecord(time, Str(e, "userId") ?? "", Str(e, "appId"),
                Str(e, "resourceTenantId") ?? Str(e, "homeTenantId"), ok));
        }
        return list;
    }

    /// <summary>
    /// Non-string values count as absent, so a numeric userId becomes "".
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// de-DE is tried first, so ambiguous numeric dates read day first. Values without an offset
    /// are taken as UTC.
    /// </summary>
    private static bool TryDate(string? s, out DateTimeOffset value)
        => DateTimeOffset.TryParse(s, CultureInfo.GetCultureInfo("de-DE"),
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value)
           || DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);

    /// <summary>Liest die CSV-Anmeldeprotokolle (Spaltennamen deutsch/englisch, Trennzeichen <c>;</c> oder <c>,</c>).</summary>
    public static IReadOnlyList<SignInRecord> ParseCsv(string csv)
    {
        var rows = ReadCsv(csv);
        var list = new List<SignInRecord>();
        if (rows.Count < 2) return list;
        // This strips a byte order mark that a UTF-8 export leaves on the first header cell.
        var header = rows[0].Select(h => h.Trim().Trim('\uFEFF')).ToList();
        // Matching ignores case. When several aliases are present, the leftmost column wins, not
        // the first alias in the list.
        int Col(string[] names) => header.FindIndex(h => names.Any(n => string.Equals(h, n, StringComparison.OrdinalIgnoreCase)));
        var iDate = Col(DateColumns);
        var iUser = Col(UserColumns);
        var iApp = Col(AppColumns);
        var iTenant = Col(TenantColumns);
        var iStatus = Col(StatusColumns);
        var iError = Col(ErrorColumns);
        if (iDate < 0 || iUser < 0)
            throw new FormatException("Die CSV-Datei enthält nicht die Spalten „Date (UTC)“/„Datum (UTC)“ und „User ID“/„Benutzer-ID“ (Export der Anmeldeprotokolle aus dem Entra-Portal).");
        foreach (var row in rows.Skip(1))
        {
            // Cells beyond a short row read as null.
            string? Get(int i) => i >= 0 && i < row.Count ? row[i] : null;
            if (!TryDate(Get(iDate), out var time)) continue;
            // Fehlt die Spalte „Status“ / „Anmeldefehlercode“ (manche Exporte), gilt der Export als
            // bereits auf erfolgreiche Anmeldungen gefiltert.
            var status = Get(iStatus)?.Trim();
            // A non-empty error code decides on its own, and only "0" counts as success. Otherwise
            // an absent or empty status counts as success.
            var isOk = Get(iError)?.Trim() is { Length: > 0 } ec ? ec == "0"
                : status is null or "" || status.Equals("Success", StringComparison.OrdinalIgnoreCase)
                  || status.Equals("Erfolg", StringComparison.OrdinalIgnoreCase)
                  || status.Equals("Erfolgreich", StringComparison.OrdinalIgnoreCase);
            list.Add(new SignInRecord(time, Get(iUser)?.Trim() ?? "", Get(iApp)?.Trim(),
                Get(iTenant)?.Trim(), isOk));
        }
        return list;
    }

    /// <summary>Minimaler RFC-4180-CSV-Parser (Anführungszeichen mit verdoppelter Innenstelle, mehrzeilige Felder).</summary>
    internal static List<List<string>> ReadCsv(string text)
    {
        // The separator is chosen from the first line only, and ';' wins only with strictly more
        // semicolons than commas, so a tie picks ','. Quote characters in that line are not taken
        // into account.
        var sep = text.Split('\n', 2)[0].Count(c => c == ';') > text.Split('\n', 2)[0].Count(c => c == ',') ? ';' : ',';
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') inQuotes = false;
                else cur.Append(c);
                continue;
            }
            // A quote opens quoting anywhere in a field, not only at its start.
            if (c == '"') { inQuotes = true; continue; }
            if (c == sep) { row.Add(cur.ToString()); cur.Clear(); continue; }
            // Only the last field loses a trailing '\r'. A line that yields a single empty field
            // is dropped, so blank lines never become rows.
            if (c == '\n') { row.Add(cur.ToString().TrimEnd('\r')); cur.Clear(); if (row.Count > 1 || row[0].Length > 0) rows.Add(row); row = []; continue; }
            cur.Append(c);
        }
        // This keeps a final line that has no trailing newline. Text ending in '\n' adds nothing
        // here.
        if (cur.Length > 0 || row.Count > 0) { row.Add(cur.ToString().TrimEnd('\r')); rows.Add(row); }
        return rows;
    }
}
