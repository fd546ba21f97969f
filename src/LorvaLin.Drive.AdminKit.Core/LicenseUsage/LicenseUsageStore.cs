using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using LorvaLin.Drive.Core.Storage;
using Microsoft.Data.Sqlite;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>Ein Eintrag der Protokollspur.</summary>
public sealed record ProtocolEntry(DateTimeOffset TimeUtc, string Account, string Action, string Detail);

#if DUPLICATE_TYPES // built from CoverageInfo.cs
/// <summary>Voll und lückenlos durch ein Lesen erfasster Zeitraum.</summary>
public sealed record CoveredInterval(DateTimeOffset FromUtc, DateTimeOffset ToUtc);
#endif

/// <summary>
/// Lokale Datenbank der Lizenznutzung.
///
/// `users` trägt je Nutzer nur einen nicht umkehrbaren HMAC-Fingerabdruck samt dem Tag der
/// letzten Nutzung, weder Name noch Klartext. `runs` hält die vollständig gelesenen Zeiträume.
/// Die Protokollspur wird nur ergänzt, nie gekürzt, und trägt den Anmeldenamen gewollt im
/// Klartext, damit die Einträge der Bedienung zugeordnet werden können.
/// </summary>
public sealed class LicenseUsageStore
{
    /// <summary>Der Hinweis zur Mitbestimmung ist bestätigt worden.</summary>
    public const string ActionNoticeConfirmed = "Hinweis zur Mitbestimmung bestätigt";
    /// <summary>Die Namen sind angezeigt worden.</summary>
    public const string ActionNamesShown = "Namen angezeigt";
    public const string ActionNamesExported = "Namensliste exportiert";
    public const string ActionRun = "Lauf";
    public const string ActionRetention = "Aufbewahrung angewendet";
    public const string ActionSettings = "Einstellung geändert";

    /// <summary>Zusätzliche Entropie für die DPAPI-Sicherung des Schlüssels.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LorvaLin.Drive.AdminKit.Lizenznutzung.v1");

    private readonly string _connectionString;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;
    private byte[]? _key;

    /// <summary>Vorgabepfad: CommonApplicationData/LorvaLin.Drive/AdminKit/Lizenznutzung.db. Die DB liegt auf Geräteebene.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LorvaLin.Drive", "AdminKit", "Lizenznutzung.db");

    public string DatabasePath { get; }

    public LicenseUsageStore(string? path = null,
        Func<byte[], byte[]>? protectKey = null,
        Func<byte[], byte[]>? unprotectKey = null)
    {
        DatabasePath = path ?? DefaultPath;
        _protect = protectKey ?? (b => ProtectedData.Protect(b, Entropy, DataProtectionScope.LocalMachine));
        _unprotect = unprotectKey ?? (b => ProtectedData.Unprotect(b, Entropy, DataProtectionScope.LocalMachine));

        var dir = Path.GetDirectoryName(Path.GetFullPath(DatabasePath))!;
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
            // Nur ein selbst angelegtes Verzeichnis am Vorgabepfad wird verschärft.
            if (path is null) Restrict(dir);
        }

        CacheRootCheck.EnsureLocalDatabase(DatabasePath);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        _connectionString = builder.ToString();

        using var c = Open();
        Exec(c, """
            CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value BLOB);
            CREATE TABLE IF NOT EXISTS users (user_hash TEXT PRIMARY KEY, last_seen TEXT NOT NULL) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS runs (id INTEGER PRIMARY KEY, time_utc TEXT NOT NULL, covered_from TEXT NOT NULL, covered_to TEXT NOT NULL, source TEXT NOT NULL, users_read INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS protokoll (id INTEGER PRIMARY KEY, time_utc TEXT NOT NULL, account TEXT NOT NULL, action TEXT NOT NULL, detail TEXT NOT NULL);
            """);
    }

    /// <summary>Anmeldename der Bedienung. Nur in der Protokollspur, der einzigen Ebene, die das wissen soll.</summary>
    public static string CurrentAccount
    {
        get
        {
            try { return WindowsIdentity.GetCurrent().Name; }
            catch (SecurityException) { return "unbekannt"; }
        }
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    private static void Exec(SqliteConnection c, string sql,
        params (string Name, object? Value)[] p)
    {
        using var m = c.CreateCommand();
        m.CommandText = sql;
        foreach (var (name, value) in p)
            m.Parameters.AddWithValue(name, value ?? DBNull.Value);
        m.ExecuteNonQuery();
    }

    private static string Iso(DateTimeOffset t) =>
        t.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    private static DateTimeOffset ParseIso(string s) => DateTimeOffset.Parse(s,
        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    public static string Day(DateTimeOffset t) =>
        t.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Geheimer HMAC-Schlüssel, unter DPAPI (Computergeheimnis) gesichert. Beim ersten
    /// Gebrauch wird er zufällig erzeugt und in `meta` abgelegt.
    /// </summary>
    private byte[] Key()
    {
        if (_key is not null) return _key;
        using var c = Open();
        using var check = c.CreateCommand();
        check.CommandText = "SELECT value FROM meta WHERE key = 'hmac_key'";
        if (check.ExecuteScalar() is byte[] wrapped)
            return _key = _unprotect(wrapped);

        var raw = RandomNumberGenerator.GetBytes(32);
        Exec(c, "INSERT INTO meta (key, value) VALUES ('hmac_key', $v)",
            ("$v", _protect(raw)));
        return _key = raw;
    }

    /// <summary>HMAC-Fingerabdruck einer Nutzerkennung. GUIDs werden vereinheitlicht, alles andere klein geschrieben.</summary>
    public string Hash(string userId)
    {
        var k = userId.Trim();
        var canonical = Guid.TryParse(k, out var g) ? g.ToString("D") : k.ToLowerInvariant();
        return Convert.ToHexString(HMACSHA256.HashData(Key(), Encoding.UTF8.GetBytes(canonical)));
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public string? Setting(string name)
    {
        using var c = Open();
        using var m = c.CreateCommand();
        m.CommandText = "SELECT value FROM meta WHERE key = $k";
        m.Parameters.AddWithValue("$k", "setting:" + name);
        return m.ExecuteScalar() is byte[] b ? Encoding.UTF8.GetString(b) : null;
    }

    public void SetSetting(string name, string? value)
    {
        using var c = Open();
        if (string.IsNullOrWhiteSpace(value))
        {
            Exec(c, "DELETE FROM meta WHERE key = $k", ("$k", "setting:" + name));
            return;
        }
        Exec(c, "INSERT INTO meta (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$k", "setting:" + name), ("$v", Encoding.UTF8.GetBytes(value.Trim())));
    }

    /// <summary>Ein erfolgreicher Lauf wird erst hier samt seinem vollständig gelesenen Zeitraum festgehalten.</summary>
    public void RecordRun(UsageRead read, DateTimeOffset coveredToUtc, string source, DateTimeOffset nowUtc)
    {
        var hashes = read.Users.Select(u => (Hash(u.UserId), Day(u.LastUtc))).ToList();
        using var c = Open();
        using var t = c.BeginTransaction();

        using var up = c.CreateCommand();
        up.Transaction = t;
        up.CommandText = "INSERT INTO users (user_hash, last_seen) VALUES ($h, $d) " +
            "ON CONFLICT(user_hash) DO UPDATE SET last_seen = max(last_seen, excluded.last_seen)";
        var ph = up.Parameters.Add("$h", SqliteType.Text);
        var pd = up.Parameters.Add("$d", SqliteType.Text);
        foreach (var (h, d) in hashes)
        {
            ph.Value = h; pd.Value = d;
            up.ExecuteNonQuery();
        }

        using var r = c.CreateCommand();
        r.Transaction = t;
        r.CommandText = "INSERT INTO runs (time_utc, covered_from, covered_to, source, users_read) VALUES ($t, $f, $to, $s, $n)";
        r.Parameters.AddWithValue("$t", Iso(nowUtc));
        r.Parameters.AddWithValue("$f", Iso(read.CoveredFromUtc));
        r.Parameters.AddWithValue("$to", Iso(coveredToUtc));
        r.Parameters.AddWithValue("$s", source);
        r.Parameters.AddWithValue("$n", read.Users.Count);
        r.ExecuteNonQuery();

        t.Commit();
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public int CountSince(DateTimeOffset fromUtc)
    {
        using var c = Open();
        using var m = c.CreateCommand();
        m.CommandText = "SELECT COUNT(*) FROM users WHERE last_seen >= $d";
        m.Parameters.AddWithValue("$d", Day(fromUtc));
        return Convert.ToInt32(m.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public IReadOnlyList<CoveredInterval> Intervals()
    {
        var list = new List<CoveredInterval>();
        using var c = Open();
        using var m = c.CreateCommand();
        m.CommandText = "SELECT covered_from, covered_to FROM runs ORDER BY covered_from";
        using var r = m.ExecuteReader();
        while (r.Read())
            list.Add(new CoveredInterval(ParseIso(r.GetString(0)), ParseIso(r.GetString(1))));
        return list;
    }

    /// <summary>Aufbewahrung: Nutzer und Läufe vor der Grenze werden gelöscht, angeschnittene Läufe beginnen an der Grenze. Die Protokollspur bleibt.</summary>
    public int ApplyRetention(int months, DateTimeOffset nowUtc)
    {
        months = Math.Clamp(months, 13, 120);
        var threshold = nowUtc.AddMonths(-months);
        using var c = Open();
        using var t = c.BeginTransaction();
        int n;
        using (var m = c.CreateCommand())
        {
            m.Transaction = t;
            m.CommandText = "DELETE FROM users WHERE last_seen < $d";
            m.Parameters.AddWithValue("$d", Day(threshold));
            n = m.ExecuteNonQuery();
        }
        using (var m = c.CreateCommand())
        {
            m.Transaction = t;
            m.CommandText = "DELETE FROM runs WHERE covered_to < $t";
            m.Parameters.AddWithValue("$t", Iso(threshold));
            n += m.ExecuteNonQuery();
            m.CommandText = "UPDATE runs SET covered_from = $t WHERE covered_from < $t";
            m.ExecuteNonQuery();
        }
        t.Commit();
        if (n > 0)
            Log(CurrentAccount, ActionRetention,
                $"{n} Einträge vor dem {threshold:dd.MM.yyyy} gelöscht (Aufbewahrung {months} Monate).", nowUtc);
        return n;
    }

    // ---- Protokollspur: AKTENkundig, INSERT-only, nie gekürzt ------------------------------

    public void Log(string account, string action, string detail, DateTimeOffset? nowUtc = null)
    {
        using var c = Open();
        Exec(c, "INSERT INTO protokoll (time_utc, account, action, detail) VALUES ($t, $a, $x, $d)",
            ("$t", Iso(nowUtc ?? DateTimeOffset.UtcNow)), ("$a", account), ("$x", action), ("$d", detail));
    }

    /// <summary>Hat dieses Konto den Hinweis zur Mitbestimmung schon bestätigt?</summary>
    // ReSharper disable once MemberCanBePrivate.Global
    public bool HasConfirmedNotice(string account) =>
        Count("action = $a AND account = $u COLLATE NOCASE", ("$a", ActionNoticeConfirmed), ("$u", account)) > 0;

    /// <summary>Liegt in der Protokollspur überhaupt eine Bestätigung des Hinweises vor?</summary>
    public bool AnyConfirmedNotice() => Count("action = $a", ("$a", ActionNoticeConfirmed)) > 0;

    private long Count(string where, params (string Name, object? Value)[] p)
    {
        using var c = Open();
        using var m = c.CreateCommand();
        m.CommandText = "SELECT COUNT(*) FROM protokoll WHERE " + where;
        foreach (var (name, value) in p) m.Parameters.AddWithValue(name, value);
        return Convert.ToInt64(m.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public IReadOnlyList<ProtocolEntry> Protocol()
    {
        var list = new List<ProtocolEntry>();
        using var c = Open();
        using var m = c.CreateCommand();
        m.CommandText = "SELECT time_utc, account, action, detail FROM protokoll ORDER BY id";
        using var r = m.ExecuteReader();
        while (r.Read())
            list.Add(new ProtocolEntry(ParseIso(r.GetString(0)), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Restrict(string dir)
    {
        try
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            if (WindowsIdentity.GetCurrent().User is { } user)
                security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(dir).SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException) { }
    }
}
