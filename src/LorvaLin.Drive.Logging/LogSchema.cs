/*
 * Holds the SQL and the text formats shared by the event file's writer and reader: a versioned
 * table layout, a parameterised insert, the timestamp format and the German display names for
 * categories and severities. The insert lists 28 columns and 28 parameters in the same order. Note
 * that $version fills agent_version and $ver fills version_after. Timestamps are stored as
 * fixed-width UTC text, so ts_utc sorts and compares as text in chronological order.
 */
using LorvaLin.Drive.Core.Logging;

namespace LorvaLin.Drive.Logging;

/// <summary>
/// Schema der Ereignisdatei mit Versionsnummer.
/// </summary>
internal static class LogSchema
{
    /// <summary>
    /// The number of this layout, matching the single-column schema_info table created below.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so the script can run on every open without touching
    /// existing data. The index on (category, ts_utc) serves category filters combined with time
    /// ranges.
    /// </summary>
    public const string Create = """
        CREATE TABLE IF NOT EXISTS schema_info (version INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS log (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            ts_utc          TEXT    NOT NULL,
            windows_user    TEXT,
            upn             TEXT,
            session_id      INTEGER,
            machine         TEXT,
            agent_version   TEXT,
            drive_letter    TEXT,
            target_url      TEXT,
            drive_id        TEXT,
            local_path      TEXT,
            process_name    TEXT,
            process_id      INTEGER,
            category        INTEGER NOT NULL,
            category_name   TEXT    NOT NULL,
            severity        INTEGER NOT NULL,
            severity_name   TEXT    NOT NULL,
            operation       TEXT    NOT NULL,
            item_id         TEXT,
            etag_before     TEXT,
            etag_after      TEXT,
            version_after   TEXT,
            save_pattern    TEXT,
            result          TEXT,
            duration_ms     INTEGER,
            error_code      TEXT,
            error_text      TEXT,
            message         TEXT,
            correlation_id  TEXT
        );
        CREATE INDEX IF NOT EXISTS ix_log_ts ON log(ts_utc);
        CREATE INDEX IF NOT EXISTS ix_log_correlation ON log(correlation_id);
        CREATE INDEX IF NOT EXISTS ix_log_category ON log(category, ts_utc);
        """;

    /// <summary>Parametrisiertes Einfügen einer Zeile.</summary>
    public const string Insert = """
        INSERT INTO log (ts_utc, windows_user, upn, session_id, machine, agent_version, drive_letter, target_url, drive_id, local_path,
                         process_name, process_id, category, category_name, severity, severity_name, operation, item_id, etag_before,
                         etag_after, version_after, save_pattern, result, duration_ms, error_code, error_text, message, correlation_id)
        VALUES ($ts, $user, $upn, $session, $machine, $version, $letter, $url, $drive, $path,
                $pname, $pid, $cat, $catname, $sev, $sevname, $op, $item, $etb,
                $eta, $ver, $pattern, $result, $dur, $ecode, $etext, $msg, $corr)
        """;

    /// <summary>
    /// Kind Utc passes through unchanged, and Local is converted. Unspecified is treated as local
    /// time by ToUniversalTime. The output is always 24 characters long, with milliseconds and a
    /// trailing Z, which keeps text comparisons in time order.
    /// </summary>
    public static string FormatTimestamp(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Anzeigename der Kategorie für Ansicht und Export.</summary>
    public static string CategoryName(LogCategory c) => c switch
    {
        LogCategory.AgentLifecycle => "Agent-Lebenszyklus",
        LogCategory.Configuration => "Konfiguration",
        LogCategory.Authentication => "Anmeldung",
        LogCategory.Mount => "Mount",
        LogCategory.TargetChange => "Zielwechsel",
        LogCategory.FileOperation => "Dateioperation",
        LogCategory.PatternDetection => "Mustererkennung",
        LogCategory.Upload => "Upload",
        LogCategory.Download => "Download",
        LogCategory.Conflict => "Konflikt",
        LogCategory.Backup => "Sicherung",
        LogCategory.Throttling => "Drosselung",
        LogCategory.Connection => "Verbindung",
        LogCategory.CacheEviction => "Cache-Verdrängung",
        LogCategory.FileDatabase => "Dateidatenbank",
        LogCategory.Error => "Fehler",
        LogCategory.TeamsAutomation => "Teams-Automatik",
        LogCategory.OneDrive => "OneDrive",
        LogCategory.Performance => "Leistung",
        LogCategory.CollectionDrive => "Sammellaufwerk",
        _ => c.ToString(),
    };

    /// <summary>
    /// Values outside the listed five fall back to the enum's own name, so display and export never
    /// fail on an unknown severity.
    /// </summary>
    public static string SeverityName(LogSeverity s) => s switch
    {
        LogSeverity.Debug => "Debug",
        LogSeverity.Info => "Information",
        LogSeverity.Warning => "Warnung",
        LogSeverity.Error => "Fehler",
        LogSeverity.Critical => "Kritisch",
        _ => s.ToString(),
    };
}
