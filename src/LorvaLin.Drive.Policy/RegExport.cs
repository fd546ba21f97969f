/*
 * Turns an AgentConfiguration into registry keys under the machine and user policy paths, renders
 * them as Registry Editor .reg text, and reads that text back. Build decides for each setting
 * whether to export it, using the source recorded for its value. For drive mappings and lists
 * beyond the fixed slot counts, it adds a message to the caller's notes list. ToRegFile calls
 * Build first, so the notes it prints already include those messages, and it then writes each
 * value through Line, Escape and Hex. Parse reverses those line formats with Unhex, and all values
 * travel as RegKey and RegValue records holding an int, a string or a string array.
 */
using System.Globalization;
using System.Text;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using Microsoft.Win32;

namespace LorvaLin.Drive.Policy;

/// <summary>
/// Erzeugt die Datei mit den Einstellungen der Konfigurations-App im Format der
/// Gruppenrichtlinien-Vorlagen – wertgleich zu den ADMX-Einstellungen.
/// </summary>
/// <remarks>
/// Die Datei ist bewusst kein Import-Format der App: LorvaLin.Drive liest
/// ausschließlich die eingerichteten Richtlinien, niemals frei angelegte Schlüssel.
/// Sie dient dazu, erprobte Einstellungen in Gruppenrichtlinien nachzubilden.
/// Der CBFS-Lizenzschlüssel ist nie enthalten.
/// </remarks>
public static class RegExport
{
    /// <summary>
    /// Full hive-qualified paths; ToRegFile later tests the "HKEY_LOCAL_MACHINE" prefix of a key
    /// path to choose its section heading, so the hive prefix must stay spelled out.
    /// </summary>
    const string MachineKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\dorsaria\LorvaLin.Drive";
    const string UserKey = @"HKEY_CURRENT_USER\SOFTWARE\Policies\dorsaria\LorvaLin.Drive";

    /// <summary>Zu exportierende Schlüssel und ihre Werte; leere Schlüssel der Benutzerkonfiguration fehlen vollständig.</summary>
    public static List<RegKey> Build(AgentConfiguration config, List<string> notes)
    {
        // Slot numbers are formatted with the invariant culture so that subkey names such as
        // Drives\3 do not depend on the current culture.
        static string Str(int value) => value.ToString(CultureInfo.InvariantCulture);

        // Order matters: the single HKLM key is added first and every later key is under HKCU,
        // which lets ToRegFile print each section heading once.
        var keys = new List<RegKey>();

        // --- Computerkonfiguration (HKLM) -----------------------------------------------------
        var m = config.Machine;
        // Declared unassigned so the helpers below can be written next to Set; each helper reads
        // its variable when called, so t, o and w must be assigned before the first TSet, OSet or
        // WSet call, which the compiler's definite-assignment check enforces.
        TeamsSettings t;
        OneDriveSettings o;
        SiteSearchSettings w;
        /// <summary>Ausgeben, wenn der Eintrag eine Richtlinie ist: Ein im Profil gespeicherter
        /// Standard- oder Installationswert bedeutet, dass die Richtlinie den Wert nicht setzt –
        /// er soll in einer anderen GPO gesetzt werden können und nicht festschreiben.</summary>
        bool Set(string name) => m.Sources.TryGetValue(name, out var by)
                                 && by != "Standard"
                                 && by != "Installation";

        // Unlike Set, these helpers treat only "Standard" as not set; a user-section value whose
        // source is "Installation" is still exported.
        bool TSet(string name) => t.Sources.TryGetValue(name, out var by) && by != "Standard";
        bool OSet(string name) => o.Sources.TryGetValue(name, out var by) && by != "Standard";
        bool WSet(string name) => w.Sources.TryGetValue(name, out var by) && by != "Standard";

        // Machine values are collected unconditionally, and the HKLM key is added even when this
        // list stays empty.
        var machine = new List<RegValue>();
        // ClientId and TenantId go out as a pair: if either one was set, both are written, with
        // null replaced by an empty string so the value type stays string.
        if (Set(nameof(MachineSettings.ClientId)) || Set(nameof(MachineSettings.TenantId)))
        {
            machine.Add(new RegValue(nameof(MachineSettings.ClientId), m.ClientId ?? ""));
            machine.Add(new RegValue(nameof(MachineSettings.TenantId), m.TenantId ?? ""));
        }
        // Booleans are written as DWORD 1 or 0.
        if (Set(nameof(MachineSettings.DebugLogging))) machine.Add(new RegValue(nameof(MachineSettings.DebugLogging), m.DebugLogging ? 1 : 0));
        // Expand: true makes Line emit REG_EXPAND_SZ (hex(2)), so environment references in the
        // path stay unexpanded in the file.
        if (Set(nameof(MachineSettings.CacheRoot))) machine.Add(new RegValue(nameof(MachineSettings.CacheRoot), m.CacheRoot, Expand: true));
        if (Set(nameof(MachineSettings.CacheQuotaMB))) machine.Add(new RegValue(nameof(MachineSettings.CacheQuotaMB), m.CacheQuotaMB));
        if (Set(nameof(MachineSettings.ReadCacheRetentionDays))) machine.Add(new RegValue(nameof(MachineSettings.ReadCacheRetentionDays), m.ReadCacheRetentionDays));
        if (Set(nameof(MachineSettings.AllowWrite))) machine.Add(new RegValue(nameof(MachineSettings.AllowWrite), m.AllowWrite ? 1 : 0));
        if (Set(nameof(MachineSettings.UploadQuietSeconds))) machine.Add(new RegValue(nameof(MachineSettings.UploadQuietSeconds), m.UploadQuietSeconds));
        // A set but null or empty backup path is skipped, so no empty REG_EXPAND_SZ value is
        // produced.
        if (Set(nameof(MachineSettings.BackupRoot)) && !string.IsNullOrEmpty(m.BackupRoot)) machine.Add(new RegValue(nameof(MachineSettings.BackupRoot), m.BackupRoot!, Expand: true));
        // Enums are exported as their underlying int and written as DWORD.
        if (Set(nameof(MachineSettings.FileDatabaseMode))) machine.Add(new RegValue(nameof(MachineSettings.FileDatabaseMode), (int)m.FileDatabaseMode));
        // Like the client and tenant pair, both log limits are written together once either of
        // them is set.
        if (Set(nameof(MachineSettings.LogRetentionDays)) || Set(nameof(MachineSettings.LogMaxMB)))
        {
            machine.Add(new RegValue(nameof(MachineSettings.LogRetentionDays), m.LogRetentionDays));
            machine.Add(new RegValue(nameof(MachineSettings.LogMaxMB), m.LogMaxMB));
        }
        if (Set(nameof(MachineSettings.VersioningMode))) machine.Add(new RegValue(nameof(MachineSettings.VersioningMode), (int)m.VersioningMode));
        if (Set(nameof(MachineSettings.ResourceProfile))) machine.Add(new RegValue(nameof(MachineSettings.ResourceProfile), (int)m.ResourceProfile));
        if (Set(nameof(MachineSettings.LoginMethod))) machine.Add(new RegValue(nameof(MachineSettings.LoginMethod), (int)m.LoginMethod));
        if (Set(nameof(MachineSettings.ClearReadCacheOnLogoff))) machine.Add(new RegValue(nameof(MachineSettings.ClearReadCacheOnLogoff), m.ClearReadCacheOnLogoff ? 1 : 0));
        if (Set(nameof(MachineSettings.ShowTray))) machine.Add(new RegValue(nameof(MachineSettings.ShowTray), m.ShowTray ? 1 : 0));
        if (Set(nameof(MachineSettings.PendingNotifyMinutes))) machine.Add(new RegValue(nameof(MachineSettings.PendingNotifyMinutes), m.PendingNotifyMinutes));
        if (Set(nameof(MachineSettings.PerfCountersEnabled))) machine.Add(new RegValue(nameof(MachineSettings.PerfCountersEnabled), m.PerfCountersEnabled ? 1 : 0));
        if (Set(nameof(MachineSettings.PerfUserNames))) machine.Add(new RegValue(nameof(MachineSettings.PerfUserNames), m.PerfUserNames ? 1 : 0));
        if (Set(nameof(MachineSettings.SlowOperationMs))) machine.Add(new RegValue(nameof(MachineSettings.SlowOperationMs), m.SlowOperationMs));
        if (Set(nameof(MachineSettings.StepTimingEnabled))) machine.Add(new RegValue(nameof(MachineSettings.StepTimingEnabled), m.StepTimingEnabled ? 1 : 0));
        if (Set(nameof(MachineSettings.SlowLogMs))) machine.Add(new RegValue(nameof(MachineSettings.SlowLogMs), m.SlowLogMs));
        if (Set(nameof(MachineSettings.UploadParallelPerSession))) machine.Add(new RegValue(nameof(MachineSettings.UploadParallelPerSession), m.UploadParallelPerSession));
        if (Set(nameof(MachineSettings.UploadParallelPerServer))) machine.Add(new RegValue(nameof(MachineSettings.UploadParallelPerServer), m.UploadParallelPerServer));
        if (Set(nameof(MachineSettings.SmallFileThresholdKB))) machine.Add(new RegValue(nameof(MachineSettings.SmallFileThresholdKB), m.SmallFileThresholdKB));
        if (Set(nameof(MachineSettings.UploadChunkKB))) machine.Add(new RegValue(nameof(MachineSettings.UploadChunkKB), m.UploadChunkKB));
        if (Set(nameof(MachineSettings.UploadLimitKBps))) machine.Add(new RegValue(nameof(MachineSettings.UploadLimitKBps), m.UploadLimitKBps));
        if (Set(nameof(MachineSettings.DownloadLimitKBps))) machine.Add(new RegValue(nameof(MachineSettings.DownloadLimitKBps), m.DownloadLimitKBps));
        // The pattern binds BandwidthWindows to bw only when it is non-null; the value is passed
        // through as it is, so it must be an int, string or string array, or Line throws.
        if (Set(nameof(MachineSettings.BandwidthWindows)) && m.BandwidthWindows is { } bw) machine.Add(new RegValue(nameof(MachineSettings.BandwidthWindows), bw));
        if (Set(nameof(MachineSettings.StreamingThresholdMB))) machine.Add(new RegValue(nameof(MachineSettings.StreamingThresholdMB), m.StreamingThresholdMB));
        if (Set(nameof(MachineSettings.UnsentPlacement))) machine.Add(new RegValue(nameof(MachineSettings.UnsentPlacement), m.UnsentPlacement));
        if (Set(nameof(MachineSettings.MappingRefreshMinutes))) machine.Add(new RegValue(nameof(MachineSettings.MappingRefreshMinutes), m.MappingRefreshMinutes));
        if (Set(nameof(MachineSettings.EmergencyStopAllowed))) machine.Add(new RegValue(nameof(MachineSettings.EmergencyStopAllowed), m.EmergencyStopAllowed ? 1 : 0));
        // Null paths are skipped, but an empty string passes this check and is written.
        if (Set(nameof(MachineSettings.QuarantineRoot)) && m.QuarantineRoot != null) machine.Add(new RegValue(nameof(MachineSettings.QuarantineRoot), m.QuarantineRoot));
        if (Set(nameof(MachineSettings.OrphanShare)) && m.OrphanShare != null) machine.Add(new RegValue(nameof(MachineSettings.OrphanShare), m.OrphanShare));
        if (Set(nameof(MachineSettings.MappingRefreshOnEvents))) machine.Add(new RegValue(nameof(MachineSettings.MappingRefreshOnEvents), m.MappingRefreshOnEvents ? 1 : 0));
        if (Set(nameof(MachineSettings.MappingAutoRemove))) machine.Add(new RegValue(nameof(MachineSettings.MappingAutoRemove), m.MappingAutoRemove ? 1 : 0));
        // The int-valued cache, reserve, brake and mass-copy settings share one table and go
        // through the same Set test as the lines above.
        foreach (var (name, value) in new (string, int)[]
        {
            (nameof(MachineSettings.CacheBudgetGB), m.CacheBudgetGB),
            (nameof(MachineSettings.CacheBudgetPercent), m.CacheBudgetPercent),
            (nameof(MachineSettings.ReservePercent), m.ReservePercent),
            (nameof(MachineSettings.ReserveMinGB), m.ReserveMinGB),
            (nameof(MachineSettings.MaxUnsentGB), m.MaxUnsentGB),
            (nameof(MachineSettings.BrakeHighPercent), m.BrakeHighPercent),
            (nameof(MachineSettings.BrakeLowPercent), m.BrakeLowPercent),
            (nameof(MachineSettings.MassCopyMode), m.MassCopyMode),
            (nameof(MachineSettings.MassCopyGB), m.MassCopyGB),
            (nameof(MachineSettings.MassCopyFiles), m.MassCopyFiles),
            (nameof(MachineSettings.MassCopyMinutes), m.MassCopyMinutes),
        })
        {
            // The name string is the MachineSettings property name, which is also the key looked
            // up in m.Sources.
            if (Set(name)) machine.Add(new RegValue(name, value));
        }
        if (Set(nameof(MachineSettings.UnsentProfileMaxMB))) machine.Add(new RegValue(nameof(MachineSettings.UnsentProfileMaxMB), m.UnsentProfileMaxMB));
        if (Set(nameof(MachineSettings.LogoffUploadSeconds))) machine.Add(new RegValue(nameof(MachineSettings.LogoffUploadSeconds), m.LogoffUploadSeconds));
        // From here on, every key is written under UserKey.
        keys.Add(new RegKey(MachineKey, machine));

        // --- Benutzerkonfiguration (HKCU) -----------------------------------------------------
        // Zuordnungen: bis zehn Plätze 1–10
        int i = 0;
        // Mappings are numbered in list order; the number becomes the subkey name Drives\1 to
        // Drives\10.
        foreach (var mapping in config.Drives)
        {
            // i is incremented before the test, so with 12 mappings the first ten become Drives\1
            // to Drives\10, and the 11th and 12th each add a note and produce no key.
            if (++i > 10) { notes.Add($"Zuordnung {mapping.Letter}: übersteigt die 10 Laufwerksplätze der Richtlinie und wurde nicht exportiert."); continue; }
            // Every exported mapping carries Enabled=1 together with Letter and Url; optional
            // values follow.
            var values = new List<RegValue>
            {
                new("Enabled", 1),
                new(nameof(DriveMapping.Letter), mapping.Letter),
                new(nameof(DriveMapping.Url), mapping.Url),
            };
            // DisplayName is omitted when null or empty.
            if (!string.IsNullOrEmpty(mapping.DisplayName)) values.Add(new RegValue(nameof(DriveMapping.DisplayName), mapping.DisplayName!));
            // AccessMode becomes 1 for ReadOnly and 0 for any other mode.
            values.Add(new RegValue(nameof(DriveMapping.AccessMode), mapping.AccessMode == AccessMode.ReadOnly ? 1 : 0));
            // Str(i) gives the slot number, for example "...\Drives\3" for the third mapping.
            keys.Add(new RegKey(UserKey + @"\Drives\" + Str(i), values));
        }

        // Microsoft Teams
        t = config.Teams;
        var teams = new List<RegValue>();
        // Enabled is written if it was explicitly set or is true, so a disabled state that came
        // only from the default is left out.
        if (TSet(nameof(TeamsSettings.Enabled)) || t.Enabled)
        {
            teams.Add(new RegValue(nameof(TeamsSettings.Enabled), t.Enabled ? 1 : 0));
            // Letter, DisplayName, RefreshMinutes and AccessMode are only written when Teams is
            // enabled; an explicit Enabled=0 goes out alone.
            if (t.Enabled)
            {
                teams.Add(new RegValue(nameof(TeamsSettings.Letter), t.Letter));
                teams.Add(new RegValue(nameof(TeamsSettings.DisplayName), t.DisplayName));
                teams.Add(new RegValue(nameof(TeamsSettings.RefreshMinutes), t.RefreshMinutes));
                teams.Add(new RegValue(nameof(TeamsSettings.AccessMode), t.AccessMode == AccessMode.ReadOnly ? 1 : 0));
            }
        }
        // The filter values below are written whenever they have content, regardless of Enabled.
        if (!string.IsNullOrEmpty(t.IncludePattern)) teams.Add(new RegValue(nameof(TeamsSettings.IncludePattern), t.IncludePattern!));
        if (!string.IsNullOrEmpty(t.ExcludePattern)) teams.Add(new RegValue(nameof(TeamsSettings.ExcludePattern), t.ExcludePattern!));
        // The group id list becomes a REG_MULTI_SZ (hex(7)) value.
        if (t.ExcludedGroupIds.Count > 0) teams.Add(new RegValue(nameof(TeamsSettings.ExcludedGroupIds), t.ExcludedGroupIds.ToArray()));
        if (TSet(nameof(TeamsSettings.ShowArchived))) teams.Add(new RegValue(nameof(TeamsSettings.ShowArchived), t.ShowArchived ? 1 : 0));
        if (TSet(nameof(TeamsSettings.IncludeChannels))) teams.Add(new RegValue(nameof(TeamsSettings.IncludeChannels), t.IncludeChannels ? 1 : 0));
        // The Teams key is left out entirely when nothing was collected.
        if (teams.Count > 0) keys.Add(new RegKey(UserKey + @"\Teams", teams));

        // OneDrive
        o = config.OneDrive;
        // OneDrive follows the same rule as Teams, except that it has no values outside the
        // Enabled branch, so the key appears only in this case.
        if (OSet(nameof(OneDriveSettings.Enabled)) || o.Enabled)
        {
            var values = new List<RegValue> { new(nameof(OneDriveSettings.Enabled), o.Enabled ? 1 : 0) };
            if (o.Enabled)
            {
                values.Add(new RegValue(nameof(OneDriveSettings.Letter), o.Letter));
                // The template is written under the value name "DisplayName", not under the
                // property name.
                values.Add(new RegValue("DisplayName", o.DisplayNameTemplate));
                values.Add(new RegValue(nameof(OneDriveSettings.AccessMode), o.AccessMode == AccessMode.ReadOnly ? 1 : 0));
                values.Add(new RegValue(nameof(OneDriveSettings.SyncClientMode), (int)o.SyncClientMode));
            }
            keys.Add(new RegKey(UserKey + @"\OneDrive", values));
        }

        // Websiteverzeichnis
        w = config.SiteSearch;
        var sites = new List<RegValue>();
        // Site search uses the same Enabled rule as Teams and OneDrive.
        if (WSet(nameof(SiteSearchSettings.Enabled)) || w.Enabled)
        {
            sites.Add(new RegValue(nameof(SiteSearchSettings.Enabled), w.Enabled ? 1 : 0));
            if (w.Enabled)
            {
                sites.Add(new RegValue(nameof(SiteSearchSettings.Letter), w.Letter));
                sites.Add(new RegValue(nameof(SiteSearchSettings.DisplayName), w.DisplayName));
                sites.Add(new RegValue(nameof(SiteSearchSettings.AccessMode), w.AccessMode == AccessMode.ReadOnly ? 1 : 0));
                sites.Add(new RegValue(nameof(SiteSearchSettings.RefreshMinutes), w.RefreshMinutes));
                sites.Add(new RegValue(nameof(SiteSearchSettings.MaxSites), w.MaxSites));
            }
        }
        // SiteTypes is also written whenever it differs from Team, even if its source is
        // "Standard"; LibraryMode below does the same against DefaultLibrary.
        if (WSet(nameof(SiteSearchSettings.SiteTypes)) || w.SiteTypes != SiteTypes.Team) sites.Add(new RegValue(nameof(SiteSearchSettings.SiteTypes), (int)w.SiteTypes));
        if (w.IncludePatterns.Count > 0) sites.Add(new RegValue(nameof(SiteSearchSettings.IncludePatterns), w.IncludePatterns.ToArray()));
        if (w.ExcludePatterns.Count > 0) sites.Add(new RegValue(nameof(SiteSearchSettings.ExcludePatterns), w.ExcludePatterns.ToArray()));
        if (WSet(nameof(SiteSearchSettings.LibraryMode)) || w.LibraryMode != LibraryMode.DefaultLibrary) sites.Add(new RegValue(nameof(SiteSearchSettings.LibraryMode), (int)w.LibraryMode));
        // HideWithoutMembership is written when explicitly set or when false; an unset true value
        // is left out.
        if (WSet(nameof(SiteSearchSettings.HideWithoutMembership)) || !w.HideWithoutMembership) sites.Add(new RegValue(nameof(SiteSearchSettings.HideWithoutMembership), w.HideWithoutMembership ? 1 : 0));
        // As with Teams, an empty site-search list produces no key.
        if (sites.Count > 0) keys.Add(new RegKey(UserKey + @"\SiteSearch", sites));

        // SharePoint-Listen: bis zu fünf Plätze 1–5
        int li = 0;
        // Lists use the same pre-increment slot counting as drive mappings, but with five slots,
        // Lists\1 to Lists\5.
        foreach (var list in config.Lists)
        {
            // A 6th list or later adds a note naming its letter, and nothing is exported for it.
            if (++li > 5) { notes.Add($"SharePoint-Liste {list.Letter}: übersteigt die 5 Listenplätze der Richtlinie und wurde nicht exportiert."); continue; }
            var values = new List<RegValue>
            {
                new("Enabled", 1),
                new(nameof(ListSourceSettings.Letter), list.Letter),
                new(nameof(ListSourceSettings.SiteUrl), list.SiteUrl),
                new(nameof(ListSourceSettings.List), list.List),
                new(nameof(ListSourceSettings.PersonField), list.PersonField),
                new(nameof(ListSourceSettings.UrlField), list.UrlField),
                new(nameof(ListSourceSettings.TitleField), list.TitleField),
            };
            // ExtraCaml and DisplayName are optional and omitted when null or empty.
            if (!string.IsNullOrEmpty(list.ExtraCaml)) values.Add(new RegValue(nameof(ListSourceSettings.ExtraCaml), list.ExtraCaml!));
            if (!string.IsNullOrEmpty(list.DisplayName)) values.Add(new RegValue(nameof(ListSourceSettings.DisplayName), list.DisplayName!));
            values.Add(new RegValue(nameof(ListSourceSettings.AccessMode), list.AccessMode == AccessMode.ReadOnly ? 1 : 0));
            values.Add(new RegValue(nameof(ListSourceSettings.RefreshMinutes), list.RefreshMinutes));
            // Str(li) gives the list slot number, for example "...\Lists\2" for the second list.
            keys.Add(new RegKey(UserKey + @"\Lists\" + Str(li), values));
        }

        // The result holds one HKLM key, then the drive keys, then Teams, OneDrive, SiteSearch and
        // the list keys, each only when produced.
        return keys;
    }

    /// <summary>Der Inhalt der erzeugten .reg-Datei im Format des Registrierungs-Editors.</summary>
    public static string ToRegFile(AgentConfiguration config, List<string> notes)
    {
        // Build has to run before the header is written, because it adds the overflow notes that
        // are printed below.
        var keys = Build(config, notes);
        var sb = new StringBuilder();
        // This version line is the header a .reg file needs; a blank line follows it.
        sb.AppendLine("Windows Registry Editor Version 5.00");
        sb.AppendLine();
        // The comment line uses the local time of the export.
        sb.AppendLine($"; LorvaLin.Drive {ProductInfo.Version} – Richtlinienwerte aus der Konfigurations-App, erzeugt am {DateTime.Now:dd.MM.yyyy HH:mm}.");
        sb.AppendLine("; Entspricht den Einstellungen der mitgelieferten ADMX-Vorlagen (Computerkonfiguration = HKLM, Benutzerkonfiguration = HKCU).");
        sb.AppendLine("; Nur zum Nachbilden in Gruppenrichtlinien bzw. für Testsysteme; die Konfigurations-App wendet diese Datei nicht an.");
        sb.AppendLine("; Der CBFS-Lizenzschlüssel ist nicht enthalten.");
        // Each note, including those Build added, is written as a ";" comment line, which regedit
        // and Parse both ignore.
        foreach (var note in notes) sb.AppendLine("; Hinweis: " + note);
        // Starts empty so the first key always gets a section heading.
        var section = "";
        foreach (var key in keys)
        {
            // The section is taken from the path prefix; any path not starting with
            // HKEY_LOCAL_MACHINE counts as the user section.
            var current = key.Path.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.Ordinal)
                ? "Computerkonfiguration (HKLM)" : "Benutzerkonfiguration (HKCU)";
            if (current != section)
            {
                sb.AppendLine();
                sb.AppendLine("; ---------------- " + current);
                section = current;
            }
            // A blank line separates each key block from the one before it.
            sb.AppendLine();
            sb.AppendLine($"[{key.Path}]");
            // Values are written in the order Build added them, one line each.
            foreach (var v in key.Values) sb.AppendLine(Line(v));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Formats one value line for the .reg file, choosing the registry type from the runtime type
    /// of Value.
    /// </summary>
    static string Line(RegValue v)
    {
        var name = "\"" + Escape(v.Name) + "\"=";
        // A string with Expand set matches the second arm before the plain string arm, so the
        // order of these arms decides between REG_EXPAND_SZ and REG_SZ.
        return v.Value switch
        {
            int num => name + "dword:" + num.ToString("x8", CultureInfo.InvariantCulture),
            string s when v.Expand => name + "hex(2):" + Hex(s + "\0"),
            string s => name + "\"" + Escape(s) + "\"",
            string[] multi => name + "hex(7):" + Hex(string.Join("\0", multi) + "\0\0"),
            _ => throw new ArgumentException("Unbekannter Werttyp " + v.Value.GetType().Name),
        };
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added in front of a
    /// quote is not doubled again.
    /// </summary>
    static string Escape(string s) => s.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
    /// <summary>
    /// Each UTF-16LE byte becomes two lowercase hex digits, and the bytes are separated by commas
    /// on one line.
    /// </summary>
    static string Hex(string s) => string.Join(",", Encoding.Unicode.GetBytes(s).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

    /// <summary>Ein Schlüssel mit vollständigem Pfad und seinen Werten.</summary>
    public sealed record RegKey(string Path, IReadOnlyList<RegValue> Values);
    /// <summary>Ein Wert; <paramref name="Expand"/> = REG_EXPAND_SZ statt REG_SZ.</summary>
    public sealed record RegValue(string Name, object Value, bool Expand = false);

    /// <summary>Liest das erzeugte Format zurück (Reimport eines Vorlagen-Exports).</summary>
    public static List<RegKey> Parse(string text)
    {
        // Lines before the first key header, comments, blank lines and the version header match
        // neither branch and are skipped.
        var keys = new List<RegKey>();
        List<RegValue>? current = null;
        // Splitting on '\n' and trimming '\r' below lets both CRLF and LF line endings work.
        foreach (var line0 in text.Split('\n'))
        {
            var line = line0.TrimEnd('\r');
            // The same new list is stored in the RegKey and kept in current, so values parsed
            // later are added to this key's Values.
            if (line.StartsWith('[') && line.EndsWith(']'))
                keys.Add(new RegKey(line[1..^1], current = []));
            else if (current != null && line.StartsWith('"'))
            {
                // The name ends at the first quote followed by "="; the part after it holds the
                // typed value.
                var eq = line.IndexOf("\"=", StringComparison.Ordinal);
                var name = line[1..eq].Replace("\\\"", "\"", StringComparison.Ordinal).Replace("\\\\", "\\", StringComparison.Ordinal);
                var rest = line[(eq + 2)..];
                // Hex parsing of eight digits reads the two's complement, so ffffffff comes back
                // as -1, matching how Line wrote it.
                if (rest.StartsWith("dword:", StringComparison.Ordinal)) current.Add(new RegValue(name, int.Parse(rest[6..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
                else if (rest.StartsWith("hex(2):", StringComparison.Ordinal)) current.Add(new RegValue(name, Unhex(rest[7..]).TrimEnd('\0'), Expand: true));
                else if (rest.StartsWith("hex(7):", StringComparison.Ordinal)) current.Add(new RegValue(name, Unhex(rest[7..]).TrimEnd('\0').Split('\0')));
                else current.Add(new RegValue(name, rest[1..^1].Replace("\\\"", "\"", StringComparison.Ordinal).Replace("\\\\", "\\", StringComparison.Ordinal)));
            }
        }
        return keys;
    }

    /// <summary>
    /// The inverse of Hex: comma-separated byte pairs are decoded as UTF-16LE; the callers above
    /// strip the terminating nulls.
    /// </summary>
    static string Unhex(string hex) => Encoding.Unicode.GetString(hex.Split(',').Select(h => byte.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray());
}
