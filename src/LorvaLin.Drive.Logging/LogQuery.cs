/*
 * Reads the SQLite event file for the event viewer and exports entries as CSV. Query returns an
 * empty list if the file is missing. Otherwise it opens the file read-only and adds one WHERE
 * fragment per set filter property. Every fragment is fixed text, and its value is bound as a
 * parameter. Rows come back newest id first, capped by Limit, and are mapped column by column
 * through the null-aware read helpers. ExportCsv writes such a list as semicolon-separated UTF-8,
 * and it quotes any field that contains a separator, a quote or a line break.
 */
using System.Data.Common;
using System.Globalization;
using LorvaLin.Drive.Core.Logging;
using Microsoft.Data.Sqlite;

namespace LorvaLin.Drive.Logging;

/// <summary>
/// Kriterien für die Ereignisansicht. Alles optional; der Standard zeigt die jüngsten 5000 Ereignisse.
/// Werte werden als echte Parameter übergeben: es entsteht kein SQL aus Zeichenketten.
/// </summary>
public sealed record LogFilter
{
    /// <summary>
    /// Both bounds are inclusive. They are turned into the same fixed-width UTC text that is stored
    /// in ts_utc, so a plain string comparison orders them correctly.
    /// </summary>
    public DateTime? FromUtc { get; init; }
    public DateTime? ToUtc { get; init; }

    /// <summary>Teilzeichenkette des lokalen Pfads. Auch LIKE-relevante Zeichen sind erlaubt — über Parameter.</summary>
    public string? PathContains { get; init; }

    public LogCategory? Category { get; init; }
    public LogSeverity? MinSeverity { get; init; }
    public Guid? CorrelationId { get; init; }

    /// <summary>Schutz gegen ein zufällig riesiges Auslesen; die Ansicht zeigt die jüngsten.</summary>
    public int Limit { get; init; } = 5000;
}

/// <summary>Lesen und CSV-Export für die Ereignisansicht.</summary>
public static class LogQuery
{
    /// <summary>
    /// Liest mit eigener, schreibgeschützter Verbindung, parallel zum laufenden Betrieb.
    /// </summary>
    /// <returns>Jüngstes Ereignis oben. Leere Liste, wenn die Ereignisdatei noch nicht besteht.</returns>
    public static List<LogEntry> Query(string databasePath, LogFilter filter)
    {
        var result = new List<LogEntry>();
        // Checked first, because read-only mode cannot create the file.
        if (!File.Exists(databasePath))
            return result;

        // Nur lesen, in keinem Fall eine neue Datei anlegen.
        var cs = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();

        // With pooling off, the file handle is released when the connection is disposed.
        using var cn = new SqliteConnection(cs);
        cn.Open();

        using var cmd = cn.CreateCommand();
        var where = new List<string>();

        // FormatTimestamp converts a non-UTC DateTime to UTC first, so a local bound compares
        // correctly against the stored UTC text.
        if (filter.FromUtc is { } from) { where.Add("ts_utc >= $from"); cmd.Parameters.AddWithValue("$from", LogSchema.FormatTimestamp(from)); }
        if (filter.ToUtc is { } to) { where.Add("ts_utc <= $to"); cmd.Parameters.AddWithValue("$to", LogSchema.FormatTimestamp(to)); }
        if (!string.IsNullOrWhiteSpace(filter.PathContains))
        {
            where.Add("local_path LIKE $path ESCAPE '\\'");
            // Whitespace-only input adds no condition. " 50%_a " is trimmed and escaped to
            // "%50\%\_a%". EscapeLike doubles backslashes before adding its own escapes, so those
            // escapes are not doubled again.
            cmd.Parameters.AddWithValue("$path", "%" + EscapeLike(filter.PathContains.Trim()) + "%");
        }
        if (filter.Category is { } cat) { where.Add("category = $cat"); cmd.Parameters.AddWithValue("$cat", (int)cat); }
        // The comparison is between the stored integer enum values, so the result depends on how
        // the LogSeverity values are numbered.
        if (filter.MinSeverity is { } sev) { where.Add("severity >= $sev"); cmd.Parameters.AddWithValue("$sev", (int)sev); }
        if (filter.CorrelationId is { } corr) { where.Add("correlation_id = $corr"); cmd.Parameters.AddWithValue("$corr", corr.ToString("D")); }

        // Sorting is by the autoincrement id, which means insertion order and not ts_utc. Limit 0
        // returns no rows.
        cmd.CommandText = "SELECT * FROM log"
                        + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                        + " ORDER BY id DESC LIMIT $limit";
        cmd.Parameters.AddWithValue("$limit", filter.Limit);

        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            // The stored category_name and severity_name are not read back; names are derived
            // again from the integer columns. A null category or severity becomes enum value 0.
            result.Add(new LogEntry
            {
                Id = Lng("id", rdr).GetValueOrDefault(),
                // Zeitstempel sind invariant formatiert und in UTC gespeichert
                TimestampUtc = DateTime.Parse(Str("ts_utc", rdr)!, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                WindowsUser = Str("windows_user", rdr)!,
                Upn = Str("upn", rdr),
                SessionId = Int("session_id", rdr),
                MachineName = Str("machine", rdr)!,
                AgentVersion = Str("agent_version", rdr)!,
                DriveLetter = Str("drive_letter", rdr),
                TargetUrl = Str("target_url", rdr),
                DriveId = Str("drive_id", rdr),
                LocalPath = Str("local_path", rdr),
                ProcessName = Str("process_name", rdr),
                ProcessId = Int("process_id", rdr),
                Category = (LogCategory)Int("category", rdr).GetValueOrDefault(),
                Severity = (LogSeverity)Int("severity", rdr).GetValueOrDefault(),
                Operation = Str("operation", rdr) ?? "",
                ItemId = Str("item_id", rdr),
                ETagBefore = Str("etag_before", rdr),
                ETagAfter = Str("etag_after", rdr),
                VersionAfter = Str("version_after", rdr),
                SavePattern = Str("save_pattern", rdr),
                Result = Str("result", rdr),
                DurationMs = Lng("duration_ms", rdr),
                ErrorCode = Str("error_code", rdr),
                ErrorText = Str("error_text", rdr),
                Message = Str("message", rdr),
                CorrelationId = Guid.TryParse(Str("correlation_id", rdr), out var g) ? g : null,
            });
        }

        return result;
    }

    /// <summary>
    /// Thin wrappers that expose LogSchema's display names outside this assembly.
    /// </summary>
    public static string CategoryName(LogCategory c) => LogSchema.CategoryName(c);
    public static string SeverityName(LogSeverity s) => LogSchema.SeverityName(s);

    /// <summary>
    /// Exportiert die Einträge als CSV: UTF-8 mit BOM, Semikolon als Trenner, eine Überschriftenzeile.
    /// Semikolon ist in deutschsprachigen Tabellenkalkulationen der übliche Trenner.
    /// </summary>
    public static void ExportCsv(IEnumerable<LogEntry> entries, string path)
    {
        var sb = new System.Text.StringBuilder();
        string[] columns =
        [
            "Zeit (UTC)", "Windows-Benutzer", "UPN", "Sitzung", "Rechner", "Version",
            "Laufwerk", "Ziel-URL", "Drive-ID", "Lokaler Pfad", "Prozess", "PID",
            "Kategorie", "Schweregrad", "Vorgang", "Item-ID", "eTag vorher", "eTag nachher",
            "Version nach Upload", "Speichermuster", "Ergebnis", "Dauer (ms)", "Fehlercode",
            "Fehlertext", "Meldung", "Korrelations-ID",
        ];
        // The header has 26 columns, in the same order as the fields array below. Adding a column
        // means changing both.
        sb.AppendLine(string.Join(";", columns));

        foreach (var e in entries)
        {
            object?[] fields =
            [
                LogSchema.FormatTimestamp(e.TimestampUtc), e.WindowsUser, e.Upn, e.SessionId, e.MachineName,
                e.AgentVersion, e.DriveLetter, e.TargetUrl, e.DriveId, e.LocalPath, e.ProcessName, e.ProcessId,
                LogSchema.CategoryName(e.Category), LogSchema.SeverityName(e.Severity), e.Operation, e.ItemId,
                e.ETagBefore, e.ETagAfter, e.VersionAfter, e.SavePattern, e.Result, e.DurationMs,
                e.ErrorCode, e.ErrorText, e.Message, e.CorrelationId,
            ];
            // Convert.ToString with the invariant culture writes numbers without group separators,
            // and a Guid in its default hyphenated form.
            sb.AppendLine(string.Join(";", fields.Select(Csv)));
        }

        // The whole file is built in memory and overwrites any existing file at path. The BOM lets
        // spreadsheet programs detect UTF-8.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static string Csv(object? v)
    {
        var s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        // Nulls become empty fields. a"b;c becomes "a""b;c": inner quotes are doubled and the
        // field is wrapped in quotes.
        return s.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>Maskiert die LIKE-Sonderzeichen, damit sie wörtlich gesucht werden.</summary>
    private static string EscapeLike(string s) => s
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("%", "\\%", StringComparison.Ordinal)
        .Replace("_", "\\_", StringComparison.Ordinal);

    #region read helpers

    /// <summary>
    /// Each helper maps DBNull to null and otherwise converts with the invariant culture. The
    /// column is looked up by name, so the column order of SELECT * does not matter.
    /// </summary>
    private static string? Str(string name, DbDataReader rdr) =>
        rdr[name] is DBNull ? null : Convert.ToString(rdr[name], CultureInfo.InvariantCulture);

    private static int? Int(string name, DbDataReader rdr) =>
        rdr[name] is DBNull ? null : Convert.ToInt32(rdr[name], CultureInfo.InvariantCulture);

    private static long? Lng(string name, DbDataReader rdr) =>
        rdr[name] is DBNull ? null : Convert.ToInt64(rdr[name], CultureInfo.InvariantCulture);

    #endregion
}
