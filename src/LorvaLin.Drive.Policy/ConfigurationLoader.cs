/*
 * Builds one AgentConfiguration per Load call from registry policy values, registry installation
 * values and up to two JSON files, and reports invalid values and unreadable files as warning
 * strings. The installation JSON is read first, and for the keys in UserSections each key is
 * replaced by the user JSON; _sectionSources records which file each of those sections came from.
 * Flat machine settings go through Machine, which tries the machine policy key, then the
 * installation key, then the merged JSON, then the default; Int and String convert the result and
 * check its range. Drives and lists come from numbered HKCU policy slots and fall back to the JSON
 * arrays only when no slot validates. Teams, OneDrive and site search resolve each setting
 * separately through a SectionReader closure, and each resolved setting stores its origin label in
 * a sources dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.Policy;

/// <summary>
/// Lädt die Agenten-Konfiguration je Einstellung in der Reihenfolge Richtlinie (HKLM\SOFTWARE\Policies) → Installation
/// (HKLM\SOFTWARE) → Installationsdatei (config.json) → Standard. Die Abschnitte für Laufwerke, Teams, OneDrive,
/// Websitesuche und Listen werden zusätzlich aus Benutzerrichtlinien (HKCU) und der Benutzerkonfiguration (JSON unter
/// %AppData%) gelesen. Jede Einstellung meldet ihre Herkunft (Richtlinie/Installation/config.json/Standard) in
/// <see cref="AgentConfiguration.Sources"/>. Ungültige Werte fallen je Feld auf den Standard zurück und werden als
/// Hinweis gemeldet.
/// </summary>
public sealed class ConfigurationLoader
{
    /// <summary>
    /// Origin labels stored as values in the Sources dictionaries and in the Source of drive and
    /// list entries. IsPolicy compares against three of these strings, so changing a label's text
    /// changes which origins count as policy.
    /// </summary>
    public const string SourcePolicy = "Richtlinie";
    public const string SourceInstallation = "Installation";
    public const string SourceJson = "config.json";
    public const string SourceUserJson = "Benutzerkonfiguration";
    public const string SourceDefault = "Standard";
    /// <summary>
    /// The ...Section constants are top-level JSON keys, matched case-insensitively through the
    /// dictionary built by ReadJson. The ...KeyName constants are registry subkeys below the policy
    /// key.
    /// </summary>
    public const string SiteSearchSection = "WebsiteSuche";
    public const string ListsSection = "SharePointListen";
    public const string SiteSearchKeyName = "SiteSearch";
    public const string ListsKeyName = "Lists";
    /// <summary>
    /// Every registry lookup goes through this reader. Values come back as object, and the code
    /// below treats only int and string (plus string[] from JSON arrays) as meaningful types.
    /// </summary>
    private readonly IRegistryReader _registry;
    private readonly string _configJsonPath;
    /// <summary>
    /// When null, Load skips the per-user overlay entirely and reads only the installation file.
    /// </summary>
    private readonly string? _userConfigJsonPath;
    /// <summary>
    /// Maps a user-overridable section name to SourceJson or SourceUserJson. It is cleared and
    /// rebuilt at the start of every Load, and SectionSource reads it afterwards, so this is
    /// mutable state shared by every call on one instance.
    /// </summary>
    private readonly Dictionary<string, string> _sectionSources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Quelle einer Einstellung, die über die benutzer- oder computergebundene Richtlinie gefunden wurde.</summary>
    public const string SourceUserPolicy = "Richtlinie (Benutzer)";
    /// <summary>
    /// SectionReader uses these two labels for the Teams, OneDrive and site search sections, where
    /// user policy and machine policy are told apart. Flat machine settings and policy drive and
    /// list slots are labelled SourcePolicy instead.
    /// </summary>
    public const string SourceMachinePolicy = "Richtlinie (Computer)";

    /// <summary>Unterschlüssel je Abschnitt unter dem Richtlinienschlüssel in HKEY_CURRENT_USER bzw. HKEY_LOCAL_MACHINE.</summary>
    public const string TeamsKeyName = "Teams";
    /// <summary>
    /// OneDriveKeyName serves as both the registry subkey and the JSON section name, which is why
    /// it also appears in UserSections.
    /// </summary>
    public const string OneDriveKeyName = "OneDrive";

    /// <summary>
    /// Both paths are optional. For example, new ConfigurationLoader(reader) reads the common-data
    /// file and the AppData file, while passing only configJsonPath reads just that file.
    /// </summary>
    public ConfigurationLoader(IRegistryReader registry, string? configJsonPath = null, string? userConfigJsonPath = null)
    {
        _registry = registry;
        _configJsonPath = configJsonPath ?? DefaultConfigJsonPath;
        // The per-user default applies only when no installation path is passed either. An
        // explicit installation path without a user path leaves this null, and Load then does no
        // overlay.
        _userConfigJsonPath = userConfigJsonPath ?? (configJsonPath == null ? DefaultUserConfigJsonPath : null);
    }

    /// <summary>Abschnitte (Top-Level-Schlüssel), die die Benutzerkonfiguration je Schlüssel ersetzen darf.</summary>
    public static readonly IReadOnlyList<string> UserSections = new[] { "Drives", "TeamsAutomatik", OneDriveKeyName, SiteSearchSection, ListsSection };

    /// <summary>
    /// Evaluated on every access. Both default paths end in the same file name as SourceJson and
    /// differ only in the base folder: common application data versus the roaming application data
    /// of the current user.
    /// </summary>
    public static string DefaultConfigJsonPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorvaLin.Drive", SourceJson);

    /// <summary>Benutzerbezogene Konfigurationsdatei unter %AppData%.</summary>
    public static string DefaultUserConfigJsonPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvaLin.Drive", SourceJson);

    /// <summary>True für Quellen, die nicht durch die Endnutzer-Oberfläche überschrieben werden dürfen.</summary>
    public static bool IsPolicy(string source) =>
        source == SourcePolicy || source == SourceMachinePolicy || source == SourceUserPolicy;

    /// <summary>
    /// Order matters here. The JSON merge and _sectionSources must be complete before any setting
    /// is resolved, because Machine, SectionReader and SectionSource read them. Each call creates a
    /// new warnings list and new sources dictionaries.
    /// </summary>
    public AgentConfiguration Load()
    {
        var warnings = new List<string>();
        // A missing file yields an empty dictionary without a warning. An unreadable file yields
        // an empty dictionary plus a warning, so every setting then falls through to registry or
        // defaults.
        var json = ReadJson(_configJsonPath, SourceJson, warnings);
        _sectionSources.Clear();
        foreach (var section in UserSections)
        {
            // Recorded so that SectionSource can label these sections as coming from the
            // installation file. If the user file also has the key, it overwrites this entry just
            // below.
            if (json.ContainsKey(section)) _sectionSources[section] = SourceJson;
        }

        if (_userConfigJsonPath != null)
        {
            var userJson = ReadJson(_userConfigJsonPath, SourceUserJson, warnings);
            foreach (var section in UserSections)
            {
                if (userJson.TryGetValue(section, out var value))
                {
                    // The whole value is replaced, not merged. A user "OneDrive" object with only
                    // Letter drops every other field that the installation file set in its
                    // OneDrive object, and a user "Drives" array replaces the installation array
                    // completely. Keys outside UserSections in the user file, such as ClientId,
                    // are never copied.
                    json[section] = value;         // Benutzerkonfiguration überschreibt die Installationsdatei je Schlüssel
                    _sectionSources[section] = SourceUserJson;
                }
            }
        }

        // Keeps 0 and values of 5 or more unchanged and raises 1–4 to 5. For example, 3 becomes 5.
        // Applied after Int has limited the value to 0–1440, the final range is 0 or 5–1440.
        static int MinimumInterval(int minutes) => minutes > 0 && minutes < 5 ? 5 : minutes;

        var sources = new Dictionary<string, string>();
        var defaults = new MachineSettings();
        // This setting is read only from the machine policy key. It skips the installation key and
        // JSON and bypasses Machine. Only a DWORD-style int equal to 1 turns it on; a string "1"
        // or any other value leaves it false.
        var emergencyStopPolicy = _registry.GetValue(SettingsHive.LocalMachine, @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive", "EmergencyStopAllowed");
        // Needed here because Machine, which fills sources for every other machine setting, is not
        // used for this value. When the policy value is absent, no origin entry is written at all.
        if (emergencyStopPolicy != null) sources["EmergencyStopAllowed"] = SourcePolicy;
        // Each Int or String call writes sources[name] and may append a warning, so warnings
        // appear in property order. Fallbacks come from a fresh MachineSettings or are literals,
        // and they are not range-checked themselves. Enum properties are cast from ints that were
        // only range-checked, and FileDatabaseMode maps 1 to Block and every other accepted value
        // to Warn.
        var machine = new MachineSettings
        {
            CacheRoot = String("CacheRoot", json, sources) ?? defaults.CacheRoot,
            CacheQuotaMB = Int("CacheQuotaMB", json, sources, defaults.CacheQuotaMB, 100, 1000000, warnings),
            ReadCacheRetentionDays = Int("ReadCacheRetentionDays", json, sources, defaults.ReadCacheRetentionDays, 1, 3650, warnings),
            UploadQuietSeconds = Int("UploadQuietSeconds", json, sources, defaults.UploadQuietSeconds, 1, 3600, warnings),
            AllowWrite = Int("AllowWrite", json, sources, 1, 0, 1, warnings) == 1,
            LogRetentionDays = Int("LogRetentionDays", json, sources, defaults.LogRetentionDays, 1, 3650, warnings),
            LogMaxMB = Int("LogMaxMB", json, sources, defaults.LogMaxMB, 10, 100000, warnings),
            ClientId = String("ClientId", json, sources),
            TenantId = String("TenantId", json, sources),
            FileDatabaseMode = Int("FileDatabaseMode", json, sources, 0, 0, 1, warnings) == 1
                ? FileDatabaseMode.Block : FileDatabaseMode.Warn,
            BackupRoot = String("BackupRoot", json, sources),
            DebugLogging = Int("DebugLogging", json, sources, 0, 0, 1, warnings) == 1,
            VersioningMode = (VersioningMode)Int("VersioningMode", json, sources, 0, 0, 1, warnings),
            ResourceProfile = (ResourceProfile)Int("ResourceProfile", json, sources, 0, 0, 2, warnings),
            LoginMethod = (LoginMethod)Int("LoginMethod", json, sources, 0, 0, 3, warnings),
            ClearReadCacheOnLogoff = Int("ClearReadCacheOnLogoff", json, sources, 0, 0, 1, warnings) == 1,
            ShowTray = Int("ShowTray", json, sources, 1, 0, 1, warnings) == 1,
            PendingNotifyMinutes = Int("PendingNotifyMinutes", json, sources, defaults.PendingNotifyMinutes, 0, 1440, warnings),
            PerfCountersEnabled = Int("PerfCountersEnabled", json, sources, 1, 0, 1, warnings) == 1,
            PerfUserNames = Int("PerfUserNames", json, sources, 0, 0, 1, warnings) == 1,
            SlowOperationMs = Int("SlowOperationMs", json, sources, defaults.SlowOperationMs, 100, 600000, warnings),
            StepTimingEnabled = Int("StepTimingEnabled", json, sources, 1, 0, 1, warnings) == 1,
            SlowLogMs = Int("SlowLogMs", json, sources, defaults.SlowLogMs, 0, 600000, warnings),
            UploadParallelPerSession = Int("UploadParallelPerSession", json, sources, defaults.UploadParallelPerSession, 1, 64, warnings),
            UploadParallelPerServer = Int("UploadParallelPerServer", json, sources, defaults.UploadParallelPerServer, 1, 64, warnings),
            SmallFileThresholdKB = Int("SmallFileThresholdKB", json, sources, defaults.SmallFileThresholdKB, 0, 4096, warnings),
            UploadChunkKB = Int("UploadChunkKB", json, sources, defaults.UploadChunkKB, 320, 61440, warnings),
            UploadLimitKBps = Int("UploadLimitKBps", json, sources, 0, 0, 10000000, warnings),
            DownloadLimitKBps = Int("DownloadLimitKBps", json, sources, 0, 0, 10000000, warnings),
            BandwidthWindows = String("BandwidthWindows", json, sources),
            StreamingThresholdMB = Int("StreamingThresholdMB", json, sources, defaults.StreamingThresholdMB, 0, 1048576, warnings),
            UnsentPlacement = Int("UnsentPlacement", json, sources, 0, 0, 1, warnings),
            EmergencyStopAllowed = emergencyStopPolicy is int emergencyStop && emergencyStop == 1,
            QuarantineRoot = String("QuarantineRoot", json, sources),
            OrphanShare = String("OrphanShare", json, sources),
            MappingRefreshMinutes = MinimumInterval(Int("MappingRefreshMinutes", json, sources, defaults.MappingRefreshMinutes, 0, 1440, warnings)),
            MappingRefreshOnEvents = Int("MappingRefreshOnEvents", json, sources, 1, 0, 1, warnings) == 1,
            MappingAutoRemove = Int("MappingAutoRemove", json, sources, 1, 0, 1, warnings) == 1,
            CacheBudgetGB = Int("CacheBudgetGB", json, sources, 0, 0, 100000, warnings),
            CacheBudgetPercent = Int("CacheBudgetPercent", json, sources, defaults.CacheBudgetPercent, 1, 100, warnings),
            ReservePercent = Int("ReservePercent", json, sources, defaults.ReservePercent, 0, 90, warnings),
            ReserveMinGB = Int("ReserveMinGB", json, sources, defaults.ReserveMinGB, 0, 10000, warnings),
            MaxUnsentGB = Int("MaxUnsentGB", json, sources, 0, 0, 100000, warnings),
            BrakeHighPercent = Int("BrakeHighPercent", json, sources, defaults.BrakeHighPercent, 10, 99, warnings),
            BrakeLowPercent = Int("BrakeLowPercent", json, sources, defaults.BrakeLowPercent, 5, 98, warnings),
            MassCopyMode = Int("MassCopyMode", json, sources, defaults.MassCopyMode, 0, 2, warnings),
            MassCopyGB = Int("MassCopyGB", json, sources, defaults.MassCopyGB, 1, 100000, warnings),
            MassCopyFiles = Int("MassCopyFiles", json, sources, defaults.MassCopyFiles, 1, 10000000, warnings),
            MassCopyMinutes = Int("MassCopyMinutes", json, sources, defaults.MassCopyMinutes, 1, 1440, warnings),
            UnsentProfileMaxMB = Int("UnsentProfileMaxMB", json, sources, defaults.UnsentProfileMaxMB, 0, 1048576, warnings),
            LogoffUploadSeconds = Int("LogoffUploadSeconds", json, sources, defaults.LogoffUploadSeconds, 0, 120, warnings),
            Sources = sources
        };

        // These checks only add warnings. The configuration is still returned with whatever
        // ClientId and TenantId were resolved. TenantId is checked only for being non-blank, while
        // ClientId must also parse as a GUID.
        if (string.IsNullOrWhiteSpace(machine.ClientId) || !Guid.TryParse(machine.ClientId, out _))
            warnings.Add("Die Client-ID der App-Registrierung fehlt oder ist keine gültige GUID.");
        if (string.IsNullOrWhiteSpace(machine.TenantId))
            warnings.Add("Die Tenant-ID fehlt.");

        // All or nothing: if at least one HKCU policy slot validates, the JSON Drives array is
        // ignored completely. If every enabled policy slot fails validation, or none is enabled,
        // the JSON array is used.
        var drives = ReadPolicyDrives(warnings);
        if (drives.Count == 0) drives = ReadJsonDrives(json, SectionSource("Drives"), warnings);
        // Unlike drives and lists, these sections are resolved per setting. One Teams
        // configuration can therefore mix user policy, machine policy and file values.
        var teams = ReadTeams(json, warnings);
        var oneDrive = ReadOneDrive(json, warnings);
        var siteSearch = ReadSiteSearch(json, warnings);
        // Same all-or-nothing rule as for drives: any valid HKCU policy list slot hides the whole
        // SharePointListen array.
        var lists = ReadPolicyLists(warnings);
        if (lists.Count == 0) lists = ReadJsonLists(json, SectionSource(ListsSection), warnings);
        // Duplicate letters are removed after the source has been chosen, so the entries compared
        // always come from a single source.
        return new AgentConfiguration(machine, RemoveDuplicateLetters(drives, warnings), teams, warnings)
        {
            OneDrive = oneDrive,
            SiteSearch = siteSearch,
            Lists = RemoveDuplicateListLetters(lists, warnings)
        };
    }

    /// <summary>
    /// Falls back to SourceJson when neither file contained the section. Callers use it only after
    /// the section has been found in the merged dictionary.
    /// </summary>
    private string SectionSource(string section) => _sectionSources.GetValueOrDefault(section, SourceJson);

    /// <summary>
    /// Parses the file with comments and trailing commas allowed and copies each top-level property
    /// into a case-insensitive dictionary. With duplicate property names, the last one wins. A root
    /// that is not an object makes EnumerateObject throw InvalidOperationException, which is caught
    /// and reported like a parse error.
    /// </summary>
    private static Dictionary<string, JsonElement> ReadJson(string path, string label, List<string> warnings)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // Clone is required because the JsonDocument is disposed at the end of the using
            // scope. Without it, the stored elements would refer to released memory.
            foreach (var property in document.RootElement.EnumerateObject()) result[property.Name] = property.Value.Clone();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The label distinguishes the installation file from the user file in the message, and
            // the exception text is included as is.
            warnings.Add($"{label} ({path}) konnte nicht gelesen werden: {exception.Message}");
        }
        return result;
    }

    /// <summary>Rechnerweite Einstellung: Richtlinie (HKLM\SOFTWARE\Policies), sonst Installation (HKLM\SOFTWARE),
    /// sonst config.json, sonst Standard.</summary>
    private object? Machine(string name, Dictionary<string, JsonElement> json, Dictionary<string, string> sources)
    {
        // A whitespace-only string counts as absent, so a blank policy value does not hide the
        // installation key or the file. Any non-string value is returned unchanged.
        var policy = _registry.GetValue(SettingsHive.LocalMachine, @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive", name);
        if (policy != null && (policy is not string policyText || !string.IsNullOrWhiteSpace(policyText)))
        {
            sources[name] = SourcePolicy;
            return policy;
        }

        // Same rule as the policy tier, but on the installation key. It is reached only when the
        // policy value is missing or blank.
        var local = _registry.GetValue(SettingsHive.LocalMachine, @"SOFTWARE\dorsaria\LorvaLin.Drive", name);
        if (local != null && (local is not string localText || !string.IsNullOrWhiteSpace(localText)))
        {
            sources[name] = SourceInstallation;
            return local;
        }

        // JSON null counts as absent. Booleans become 1 and 0, so "AllowWrite": false works.
        // Numbers that are fractional or outside Int32 become null, yet the origin is still
        // recorded as config.json, so Int later warns about an invalid value; arrays and objects
        // behave the same way.
        if (json.TryGetValue(name, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            sources[name] = SourceJson;
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.TryGetInt32(out var n) ? n : null,
                JsonValueKind.True => 1,
                JsonValueKind.False => 0,
                _ => null
            };
        }

        // The Default label is recorded even when the caller then applies a literal fallback
        // rather than a MachineSettings default.
        sources[name] = SourceDefault;
        return null;
    }

    /// <summary>
    /// Converts ints to invariant text and trims strings, and returns null for blank text or any
    /// other type. For example, a registry DWORD 42 becomes "42", and "  " becomes null.
    /// </summary>
    private string? String(string name, Dictionary<string, JsonElement> json, Dictionary<string, string> sources)
    {
        var value = Machine(name, json, sources);
        var text = value switch { string s => s, int i => i.ToString(CultureInfo.InvariantCulture), _ => null };
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Parses the value and checks the inclusive range min–max, returning fallback on failure. For
    /// example, CacheQuotaMB = 50 with min 100 produces an out-of-range warning and the default. A
    /// string such as " 250 " parses, because NumberStyles.Integer allows surrounding whitespace
    /// and a sign.
    /// </summary>
    private int Int(string name, Dictionary<string, JsonElement> json, Dictionary<string, string> sources, int fallback, int min, int max, List<string> warnings)
    {
        var value = Machine(name, json, sources);
        int? parsed = value switch
        {
            int i => i,
            long l => (int)l,
            string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
            _ => null
        };
        if (parsed is null)
        {
            // A setting that is absent from every source gets the fallback silently. A warning is
            // added only when a value existed but could not be read as an integer.
            if (value != null) warnings.Add($"Einstellung {name}: ungültiger Wert, Standardwert {fallback} wird verwendet.");
            return fallback;
        }

        // Both bounds are inclusive, so 100 and 1000000 are accepted for CacheQuotaMB.
        if (parsed < min || parsed > max)
        {
            warnings.Add($"Einstellung {name}: Wert {parsed} außerhalb {min}–{max}, Standardwert {fallback} wird verwendet.");
            return fallback;
        }

        return parsed.Value;
    }

    /// <summary>Zehn Laufwerksplätze unter HKEY_CURRENT_USER (Richtlinie), je Platz
    /// Enabled/Letter/Url/DisplayName/AccessMode unter …\Drives\&lt;Platz&gt;.</summary>
    private List<DriveMapping> ReadPolicyDrives(List<string> warnings)
    {
        // Walks slots 1 to ProductInfo.DriveSlotCount under HKCU. Each slot number is passed to
        // Validate and ends up in warnings and in DriveMapping.Slot, so messages name the registry
        // subkey. A slot counts as enabled only when Enabled is an int equal to 1; a string "1"
        // skips the slot without a warning.
        var drives = new List<DriveMapping>();
        const string drivesKey = @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive\Drives";
        for (var slot = 1; slot <= ProductInfo.DriveSlotCount; slot++)
        {
            var slotKey = drivesKey + @"\" + slot.ToString(CultureInfo.InvariantCulture);
            if (_registry.GetValue(SettingsHive.CurrentUser, slotKey, "Enabled") is not int enabled || enabled != 1) continue;
            var mapping = Validate(slot,
                _registry.GetValue(SettingsHive.CurrentUser, slotKey, "Letter") as string,
                _registry.GetValue(SettingsHive.CurrentUser, slotKey, "Url") as string,
                _registry.GetValue(SettingsHive.CurrentUser, slotKey, "DisplayName") as string,
                PolicyAccessMode(_registry.GetValue(SettingsHive.CurrentUser, slotKey, "AccessMode"), _registry.GetValue(SettingsHive.CurrentUser, slotKey, "ReadOnly")),
                SourcePolicy, warnings);
            if (mapping != null) drives.Add(mapping);
        }

        return drives;
    }

    /// <summary>Zugriffsmodus der Richtlinie: Wert der Einstellung AccessMode (Zahl oder NurLesen/LesenSchreiben)
    /// wird bevorzugt, sonst der frühere kompatible ganzzahlige Wert ReadOnly.</summary>
    private static AccessMode PolicyAccessMode(object? accessMode, object? legacyReadOnly)
    {
        // A numeric AccessMode of 0 means read-write, and any other number means read-only. An
        // unrecognised string also falls back to ReadOnly. The older ReadOnly value is consulted
        // only when AccessMode is neither int nor string. For example, AccessMode absent with
        // ReadOnly = 1 gives ReadOnly, and both absent gives ReadWrite.
        if (accessMode is int number) return number == 0 ? AccessMode.ReadWrite : AccessMode.ReadOnly;
        if (accessMode is string text) return ParseAccessMode(text) ?? AccessMode.ReadOnly;
        return legacyReadOnly is int n && n == 1 ? AccessMode.ReadOnly : AccessMode.ReadWrite;
    }

    /// <summary>Laufwerksplätze aus dem Abschnitt Drives der Konfigurationsdatei, je Eintrag
    /// Letter/Url/DisplayName und AccessMode bzw. ReadOnly.</summary>
    private static List<DriveMapping> ReadJsonDrives(Dictionary<string, JsonElement> json, string source, List<string> warnings)
    {
        // Slot numbers are 1-based array positions. A non-object entry is skipped but still uses
        // up its number, so in [null, {...}] the object is slot 2. No Enabled flag is read for
        // JSON drives. Property names inside an entry are matched case-sensitively by
        // TryGetProperty.
        var drives = new List<DriveMapping>();
        if (!json.TryGetValue("Drives", out var array) || array.ValueKind != JsonValueKind.Array) return drives;
        var slot = 0;
        foreach (var element in array.EnumerateArray())
        {
            slot++;
            if (element.ValueKind != JsonValueKind.Object) continue;
            // Only a JSON true counts as ReadOnly. A string AccessMode, when present, overrides
            // it, while a non-string AccessMode such as the number 1 is ignored by Str and leaves
            // the ReadOnly flag in charge.
            var readOnly = element.TryGetProperty("ReadOnly", out var ro) && ro.ValueKind == JsonValueKind.True;
            static string? Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var mode = readOnly ? AccessMode.ReadOnly : AccessMode.ReadWrite;
            if (Str(element, "AccessMode") is { } text)
            {
                // An unknown text becomes ReadOnly and produces a warning. Both steps call
                // ParseAccessMode on the same text, so they always agree.
                mode = ParseAccessMode(text) ?? AccessMode.ReadOnly;
                if (ParseAccessMode(text) == null)
                    warnings.Add($"Laufwerksplatz {slot} ({source}): Zugriffsmodus „{text}“ unbekannt (erlaubt: NurLesen, LesenSchreiben), es gilt NurLesen.");
            }
            var mapping = Validate(slot, Str(element, "Letter"), Str(element, "Url"), Str(element, "DisplayName"), mode, source, warnings);
            if (mapping != null) drives.Add(mapping);
        }

        return drives;
    }

    /// <summary>Prüft einen Laufwerksplatz: Buchstabe D–Z, SharePoint-Online-URL (nie OneDrive: ohne Hostzusatz
    /// „sharepoint.com“ gilt die URL als ungültig, damit Privat-OneDrive verlässlich ausgeschlossen bleibt).</summary>
    public static DriveMapping? Validate(int slot, string? letter, string? url, string? displayName, AccessMode accessMode, string source, List<string> warnings)
    {
        var where = $"Laufwerksplatz {slot} ({source})";
        letter = letter?.Trim().TrimEnd(':', '\\').ToUpperInvariant();
        if (string.IsNullOrEmpty(letter) || letter.Length != 1 || letter[0] < 'D' || letter[0] > 'Z')
        {
            warnings.Add($"{where}: ungültiger Laufwerksbuchstabe „{letter}“ (erlaubt D bis Z), Zuordnung wird übersprungen.");
            return null;
        }

        url = url?.Trim();
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !uri.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"{where}: „{url}“ ist keine gültige SharePoint-Online-URL (https://….sharepoint.com/…), Zuordnung wird übersprungen.");
            return null;
        }

        // A blank display name becomes null, and a non-blank one is trimmed.
        return new DriveMapping { Slot = slot, Letter = letter, Url = url, DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(), AccessMode = accessMode, Source = source };
    }

    /// <summary>Deutsche Bezeichnung („NurLesen“/„LesenSchreiben“, ASCII) oder die bisherige englische; nicht erkannt → null.</summary>
    public static AccessMode? ParseAccessMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "nurlesen" or "readonly" or "1" => AccessMode.ReadOnly,
        "lesenschreiben" or "readwrite" or "0" => AccessMode.ReadWrite,
        _ => null
    };

    /// <summary>Reader je Einstellung eines Abschnitts: Richtlinie (Benutzer), Richtlinie (Computer),
    /// Abschnitt <paramref name="jsonSection"/> der Konfigurationsdatei, sonst Standard.</summary>
    private Func<string, object?> SectionReader(string keyName, string jsonSection, Dictionary<string, JsonElement> json, Dictionary<string, string> sources)
    {
        // If the section is missing or is not an object, section keeps default(JsonElement), whose
        // ValueKind is Undefined. The file tier is then skipped for every name. The returned
        // closure captures json-derived data and the caller's sources dictionary.
        var section = json.TryGetValue(jsonSection, out var element) && element.ValueKind == JsonValueKind.Object ? element : default;
        var path = @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive\" + keyName;
        // Each call resolves one setting name and overwrites sources[name], so reading the same
        // name twice is harmless. Names are looked up case-sensitively inside the JSON section.
        return name =>
        {
            // Reihenfolge je Einstellung: Richtlinie (Benutzer), Richtlinie (Computer), Konfigurationsdatei, Standard
            foreach (var (hive, source) in new[] { (SettingsHive.CurrentUser, SourceUserPolicy), (SettingsHive.LocalMachine, SourceMachinePolicy) })
            {
                // Current-user policy is checked before machine policy, so a user policy value
                // wins for these sections. As in Machine, blank strings count as absent.
                var policy = _registry.GetValue(hive, path, name);
                if (policy != null && (policy is not string policyText || !string.IsNullOrWhiteSpace(policyText)))
                {
                    sources[name] = source;
                    return policy;
                }
            }

            if (section.ValueKind == JsonValueKind.Object && section.TryGetProperty(name, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            {
                // The origin is the file that supplied the whole section after the overlay in
                // Load, either the installation file or the user file.
                sources[name] = SectionSource(jsonSection);
                return value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => value.TryGetInt32(out var n) ? n : null,
                    JsonValueKind.True => 1,
                    JsonValueKind.False => 0,
                    JsonValueKind.Array => value.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()).ToArray(),
                    _ => null
                };
            }

            sources[name] = SourceDefault;
            return null;

        };
    }

    /// <summary>
    /// Trims strings and formats ints invariantly. string[], long and every other type become null,
    /// so an array value reads as missing text.
    /// </summary>
    private static string? Str(object? v) => v switch { string s => s.Trim(), int i => i.ToString(CultureInfo.InvariantCulture), _ => null };

    private TeamsSettings ReadTeams(Dictionary<string, JsonElement> json, List<string> warnings)
    {
        var defaults = new TeamsSettings();
        var sources = new Dictionary<string, string>();
        // Value is the section reader for the Teams registry subkey and the TeamsAutomatik JSON
        // section. It fills sources as each setting is read.
        var Value = SectionReader(TeamsKeyName, "TeamsAutomatik", json, sources);

        // Nonzero ints mean true. The strings 0/false/nein and 1/true/ja are recognised, the last
        // four case-insensitively. Any other string, an array or an absent value returns the
        // supplied fallback without a warning.
        bool Switch(string name, bool fallback)
        {
            var v = Value(name);
            return v switch
            {
                int i => i != 0,
                string s when s.Equals("0", StringComparison.Ordinal) || s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("nein", StringComparison.OrdinalIgnoreCase) => false,
                string s when s.Equals("1", StringComparison.Ordinal) || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("ja", StringComparison.OrdinalIgnoreCase) => true,
                _ => fallback
            };
        }

        // Enabled must resolve to the int 1. JSON true works through the 1/0 mapping, but a
        // registry or JSON string "1" leaves Teams disabled.
        var enabled = Value("Enabled") is int en && en == 1;

        // A blank letter silently takes the default. An invalid one, for example "AB" or "C",
        // produces a warning, disables Teams and falls back to the default letter.
        var letter = Str(Value("Letter"))?.TrimEnd(':', '\\').ToUpperInvariant();
        if (string.IsNullOrEmpty(letter)) letter = defaults.Letter;
        else if (letter.Length != 1 || letter[0] < 'D' || letter[0] > 'Z')
        {
            warnings.Add($"Teams-Automatik: ungültiger Laufwerksbuchstabe „{letter}“ (erlaubt D bis Z), das Teams-Laufwerk wird nicht eingebunden.");
            enabled = false;
            letter = defaults.Letter;
        }
        var displayName = Str(Value("DisplayName"));
        var include = Str(Value("IncludePattern"));
        var exclude = Str(Value("ExcludePattern"));
        // Alle Muster gemeinsam prüfen, jede Meldung nennt das betroffene Feld
        foreach (var (what, value) in new[] { ("Einschluss-Muster", include), ("Ausschluss-Muster", exclude) })
        {
            if (string.IsNullOrEmpty(value)) continue;
            // The Regex is constructed only to validate the pattern and is then discarded; the 200
            // ms timeout is passed to the constructor only. An invalid include or exclude pattern
            // produces one warning per field and disables Teams, while the pattern text itself is
            // still passed into the result.
            try { _ = new Regex(value, RegexOptions.None, TimeSpan.FromMilliseconds(200)); }
            catch (ArgumentException exception)
            {
                warnings.Add($"Teams-Automatik: {what} „{value}“ ist kein gültiger regulärer Ausdruck ({exception.Message}). Das Teams-Laufwerk wird nicht eingebunden.");
                enabled = false;
            }
        }

        // JSON arrays arrive as string[] from SectionReader. A single string is split on
        // semicolons, commas, line breaks and spaces. Any other type yields an empty list.
        var excludedRaw = Value("ExcludedGroupIds") switch
        {
            string[] list => list,
            string text => text.Split(new[] { ';', ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => []
        };
        var excluded = new List<string>();
        foreach (var entry in excludedRaw)
        {
            // Valid IDs are normalised to the hyphenated "D" form, which .NET writes in lower case
            // without braces. For example, "{0A1B...}" is stored as "0a1b...". Duplicates are
            // kept.
            if (Guid.TryParse(entry, out var guid)) excluded.Add(guid.ToString("D"));
            else warnings.Add($"Teams-Automatik: „{entry}“ in der Liste ausgeschlossener Gruppen ist keine gültige Gruppen-ID (GUID) und wird ignoriert.");
        }

        // An unparseable value silently becomes the default. Only a parsed number outside 5–1440,
        // such as 2, produces a warning and the default.
        var refresh = Value("RefreshMinutes") switch
        {
            int i => i,
            string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
            _ => defaults.RefreshMinutes
        };
        if (refresh < 5 || refresh > 1440)
        {
            warnings.Add($"Teams-Automatik: Aktualisierungsintervall {refresh} Minuten außerhalb 5–1440, Standardwert {defaults.RefreshMinutes} wird verwendet.");
            refresh = defaults.RefreshMinutes;
        }

        // Absent means the TeamsSettings default. 0 is read-write, any other int is read-only, an
        // unknown string is read-only, and any other type, such as an array, is read-only.
        var access = Value("AccessMode") switch
        {
            int num => num == 0 ? AccessMode.ReadWrite : AccessMode.ReadOnly,
            string s => ParseAccessMode(s) ?? AccessMode.ReadOnly,
            null => defaults.AccessMode,
            _ => AccessMode.ReadOnly
        };

        // ShowArchived and IncludeChannels are read here inside the initializer, so their sources
        // entries are written last.
        return new TeamsSettings
        {
            Enabled = enabled,
            ShowArchived = Switch("ShowArchived", defaults.ShowArchived),
            IncludeChannels = Switch("IncludeChannels", defaults.IncludeChannels),
            Letter = letter,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? defaults.DisplayName : displayName,
            IncludePattern = string.IsNullOrEmpty(include) ? null : include,
            ExcludePattern = string.IsNullOrEmpty(exclude) ? null : exclude,
            ExcludedGroupIds = excluded,
            RefreshMinutes = refresh,
            AccessMode = access,
            Sources = sources
        };
    }

    /// <summary>Verhalten bei installiertem OneDrive-Synchronisierungsclient: deutsche oder englische Bezeichnung
    /// oder Zahl; null = unbekannter Wert.</summary>
    public static SyncClientMode? ParseSyncClientMode(string? value) => value?.Trim().ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal) switch
    {
        "warnen" or "warn" or "0" => SyncClientMode.Warn,
        "nichteinbinden" or "donotmount" or "1" => SyncClientMode.DoNotMount,
        "ignore" or "ignorieren" or "2" => SyncClientMode.Ignore,
        _ => null
    };

    /// <summary>Benutzerbezogenes OneDrive-Laufwerk (Abschnitt OneDrive): ein Platz, gleiche Quellenreihenfolge wie bei
    /// den Teams-Einstellungen (Richtlinie Benutzer, Richtlinie Computer, Konfigurationsdatei, Standard).</summary>
    private OneDriveSettings ReadOneDrive(Dictionary<string, JsonElement> json, List<string> warnings)
    {
        // Follows the same pattern as ReadTeams: Enabled must resolve to the int 1, and an invalid
        // letter disables the drive with a warning. The display name becomes DisplayNameTemplate
        // instead of DisplayName.
        var defaults = new OneDriveSettings();
        var sources = new Dictionary<string, string>();
        var Value = SectionReader(OneDriveKeyName, OneDriveKeyName, json, sources);
        var enabled = Value("Enabled") is int en && en == 1;
        var letter = Str(Value("Letter"))?.TrimEnd(':', '\\').ToUpperInvariant();
        if (string.IsNullOrEmpty(letter)) letter = defaults.Letter;
        else if (letter.Length != 1 || letter[0] < 'D' || letter[0] > 'Z')
        {
            warnings.Add($"OneDrive-Laufwerk: ungültiger Laufwerksbuchstabe „{letter}“ (erlaubt D bis Z), das OneDrive-Laufwerk wird nicht eingebunden.");
            enabled = false;
            letter = defaults.Letter;
        }
        var displayName = Str(Value("DisplayName"));
        var access = Value("AccessMode") switch
        {
            int num => num == 0 ? AccessMode.ReadWrite : AccessMode.ReadOnly,
            string s => ParseAccessMode(s) ?? AccessMode.ReadOnly,
            null => defaults.AccessMode,
            _ => AccessMode.ReadOnly
        };
        // An int is turned into text so the same parser handles 0, 1 and 2. For example, "Nicht
        // Einbinden" loses its space and case and maps to DoNotMount. Absent means the default,
        // and any other value warns and uses Warn.
        var clientRaw = Value("SyncClientMode");
        var client = clientRaw switch
        {
            int n => ParseSyncClientMode(n.ToString(CultureInfo.InvariantCulture)),
            string s => ParseSyncClientMode(s),
            null => defaults.SyncClientMode,
            _ => null
        };
        if (client == null)
        {
            // Str prints an array value as an empty string, so the quoted value in this message
            // can be blank.
            warnings.Add($"OneDrive-Laufwerk: Verhalten bei OneDrive-Client „{Str(clientRaw)}“ unbekannt (erlaubt: Warnen, NichtEinbinden, Ignorieren), es gilt Warnen.");
            client = SyncClientMode.Warn;
        }

        return new OneDriveSettings
        {
            Enabled = enabled,
            Letter = letter,
            DisplayNameTemplate = string.IsNullOrWhiteSpace(displayName) ? defaults.DisplayNameTemplate : displayName,
            AccessMode = access,
            SyncClientMode = client.Value,
            Sources = sources
        };
    }

    /// <summary>Ausschluss-/Einschluss-Muster: Liste (JSON-Array oder Mehrfachzeichenkette) oder Zeichenkette,
    /// getrennt durch ; oder Zeilenumbruch.</summary>
    public static IReadOnlyList<string> ParsePatterns(object? value) => value switch
    {
        string[] arr => arr.Select(s => s.Trim()).Where(s => s.Length > 0).ToList(),
        string s => s.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        _ => []
    };

    /// <summary>Websitetypen als Zahl (1–7, Bitmaske), Liste oder Zeichenkette (Team, Kommunikation, Klassisch,
    /// getrennt durch , ; Leerzeichen oder |); null = unbekannter Wert.</summary>
    public static SiteTypes? ParseSiteTypes(object? value)
    {
        // An int is accepted only in 1–7 and cast directly. A numeric string is parsed and
        // rechecked through the int branch. Other text is split into names, which are OR-ed
        // together, so "Team|Klassisch" gives Team | Classic. A single unknown name makes the
        // whole value null.
        switch (value)
        {
            case int number:
                return number > 0 && number <= 7 ? (SiteTypes)number : null;
            case string text:
            {
                // int.TryParse with NumberStyles.Integer rejects "1,2", so a comma-separated list
                // of numbers goes to the name loop. There each number is an unknown token, and the
                // result is null.
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return ParseSiteTypes(parsed);
                SiteTypes result = 0;
                foreach (var part in text.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    SiteTypes? type = part.Trim().ToLowerInvariant() switch
                    {
                        "team" or "teams" or "teamwebsite" or "teamwebsites" => SiteTypes.Team,
                        "kommunikation" or "communication" or "kommunikationswebsite" or "kommunikationswebsites" => SiteTypes.Communication,
                        "klassisch" or "classic" or "klassische" or "sonstige" => SiteTypes.Classic,
                        _ => null
                    };
                    if (type == null) return null;
                    result |= type.Value;
                }

                // Text that has no tokens after splitting, such as "; ,", leaves result at 0 and
                // returns null.
                return result != 0 ? result : null;
            }
            case string[] parts:
                // Array elements are joined with commas and parsed as text. ["Team", "Klassisch"]
                // works, but ["1", "2"] becomes "1,2" and returns null, as described above.
                return ParseSiteTypes(string.Join(",", parts));
            default:
                return null;
        }
    }

    /// <summary>Bibliotheken je Website: Standardbibliothek oder alle Bibliotheken (Zahl oder Bezeichnung); null = unbekannter Wert.</summary>
    public static LibraryMode? ParseLibraryMode(object? value) => value switch
    {
        int number => number switch
        {
            0 => LibraryMode.DefaultLibrary,
            1 => LibraryMode.AllLibraries,
            _ => null
        },
        string text => text.Trim().ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal) switch
        {
            "standardbibliothek" or "default" or "defaultlibrary" or "0" => LibraryMode.DefaultLibrary,
            "allebibliotheken" or "all" or "alllibraries" or "1" => LibraryMode.AllLibraries,
            _ => null
        },
        _ => null
    };

    /// <summary>Ein Wert als Buchstabe D–Z (Doppelpunkt und Rückstrich abgeschnitten, Großbuchstabe); sonst null.</summary>
    private static string? ValidLetter(string? raw)
    {
        // Trims, removes trailing ':' and '\' and upper-cases, so " f:\ " becomes "F". Unlike the
        // checks in ReadTeams, a blank input also returns null, so callers that want a default for
        // blank must test for blank first.
        var letter = raw?.Trim().TrimEnd(':', '\\').ToUpperInvariant();
        return letter is { Length: 1 } && letter[0] is >= 'D' and <= 'Z' ? letter : null;
    }

    /// <summary>Aktualisierungsintervall als Ganzzahl (Richtlinien-Zeichenkette oder JSON-Zahl), 5–1440 Minuten;
    /// ungültige oder außerhalb liegende Werte lösen den Standardwert mit Hinweis aus.</summary>
    private static int Minutes(object? raw, int fallback, string where, List<string> warnings)
    {
        // Absent means the fallback with no warning. An int or a numeric string is used if it is
        // within 5–1440. Other types, unparseable strings and out-of-range numbers all warn and
        // return the fallback.
        int? value = raw switch
        {
            int i => i,
            string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
            null => fallback,
            _ => null
        };
        if (value is >= 5 and <= 1440) return value.Value;
        // Str(raw) prints the original value, so an unparseable "abc" shows as text and an array
        // shows as blank.
        warnings.Add($"{where}: Aktualisierungsintervall {Str(raw)} Minuten außerhalb 5–1440, Standardwert {fallback} wird verwendet.");
        return fallback;
    }

    /// <summary>Zugriffsmodus wie bei festen Laufwerken: Zeichenkette (NurLesen/LesenSchreiben) oder Zahl (0/1), sonst NurLesen.</summary>
    private static AccessMode Mode(object? raw, AccessMode fallback) => raw switch
    {
        int n => n == 0 ? AccessMode.ReadWrite : AccessMode.ReadOnly,
        string s => ParseAccessMode(s) ?? AccessMode.ReadOnly,
        null => fallback,
        _ => AccessMode.ReadOnly
    };

    /// <summary>Einstellungen der Websitesuche aus Richtlinie (Benutzer, Computer), Konfigurationsdatei und Standardwerten.</summary>
    private SiteSearchSettings ReadSiteSearch(Dictionary<string, JsonElement> json, List<string> warnings)
    {
        var defaults = new SiteSearchSettings();
        var sources = new Dictionary<string, string>();
        // Value is the section reader for the SiteSearch registry subkey and the WebsiteSuche JSON
        // section.
        var Value = SectionReader(SiteSearchKeyName, SiteSearchSection, json, sources);

        var enabled = Value("Enabled") is int en && en == 1;
        var rawLetter = Str(Value("Letter"));
        // A blank letter takes the default. A non-blank invalid letter makes ValidLetter return
        // null, which triggers the warning below and disables the site search drive.
        var letter = string.IsNullOrEmpty(rawLetter) ? defaults.Letter : ValidLetter(rawLetter);
        if (letter == null)
        {
            warnings.Add($"Website-Suche: ungültiger Laufwerksbuchstabe „{rawLetter}“ (erlaubt D bis Z), das Websites-Laufwerk wird nicht eingebunden.");
            enabled = false;
            letter = defaults.Letter;
        }

        var displayName = Str(Value("DisplayName"));
        var rawTypes = Value("SiteTypes");
        // An absent value takes the default. A present but unrecognised value warns and narrows
        // the site types to Team instead of falling back to the default.
        var siteTypes = rawTypes == null ? defaults.SiteTypes : ParseSiteTypes(rawTypes);
        if (siteTypes == null)
        {
            warnings.Add($"Website-Suche: Websitetypen „{Str(rawTypes)}“ unbekannt (erlaubt: Team, Kommunikation, Klassisch bzw. 1, 2, 4), es gelten nur Teamwebsites.");
            siteTypes = SiteTypes.Team;
        }

        var rawMax = Value("MaxSites");
        // -1 is a sentinel for an unreadable value, such as an array or "abc". It always fails the
        // 1–1000 check, so that case warns and takes the default too.
        var maxSites = rawMax switch
        {
            null => defaults.MaxSites,
            int n => n,
            string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
            _ => -1
        };
        if (maxSites is < 1 or > 1000)
        {
            warnings.Add($"Website-Suche: Höchstzahl {Str(rawMax)} außerhalb 1–1000, Standardwert {defaults.MaxSites} wird verwendet.");
            maxSites = defaults.MaxSites;
        }

        var rawLibraries = Value("LibraryMode");
        var libraryMode = rawLibraries == null ? defaults.LibraryMode : ParseLibraryMode(rawLibraries);
        if (libraryMode == null)
        {
            warnings.Add($"Website-Suche: Bibliotheken „{Str(rawLibraries)}“ unbekannt (erlaubt: Standardbibliothek, AlleBibliotheken), es gilt Standardbibliothek.");
            libraryMode = LibraryMode.DefaultLibrary;
        }

        // A string counts as true unless it is "0", "false" or "nein". For example, "ja" and "xyz"
        // both give true. Arrays and other types take the default.
        var hideWithoutMembership = Value("HideWithoutMembership") switch
        {
            null => defaults.HideWithoutMembership,
            int flag => flag != 0,
            string s => s.Trim() != "0" && !s.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) && !s.Trim().Equals("nein", StringComparison.OrdinalIgnoreCase),
            _ => defaults.HideWithoutMembership
        };

        var access = Mode(Value("AccessMode"), defaults.AccessMode);
        // Patterns are not regex-checked here, unlike the Teams patterns. An absent value gives an
        // empty list.
        var includes = ParsePatterns(Value("IncludePatterns"));
        var excludes = ParsePatterns(Value("ExcludePatterns"));
        var refresh = Minutes(Value("RefreshMinutes"), defaults.RefreshMinutes, "Website-Suche", warnings);
        return new SiteSearchSettings
        {
            Enabled = enabled,
            Letter = letter,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? defaults.DisplayName : displayName,
            AccessMode = access,
            SiteTypes = siteTypes.Value,
            IncludePatterns = includes,
            ExcludePatterns = excludes,
            MaxSites = maxSites,
            RefreshMinutes = refresh,
            LibraryMode = libraryMode.Value,
            HideWithoutMembership = hideWithoutMembership,
            Sources = sources
        };
    }

    /// <summary>SharePoint-Listen: fünf Plätze unter HKEY_CURRENT_USER (Richtlinie), je Platz <c>Enabled</c> und die
    /// in <see cref="ValidateList"/> geprüften Werte unter …\Lists\&lt;Platz&gt;.</summary>
    private List<ListSourceSettings> ReadPolicyLists(List<string> warnings)
    {
        // Like ReadPolicyDrives, but for slots 1 to ProductInfo.ListSlotCount. The get delegate
        // passes raw registry values to ValidateList, which converts them through Str and Minutes.
        var lists = new List<ListSourceSettings>();
        for (var slot = 1; slot <= ProductInfo.ListSlotCount; slot++)
        {
            var slotKey = @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive\Lists\" + slot.ToString(CultureInfo.InvariantCulture);
            if (_registry.GetValue(SettingsHive.CurrentUser, slotKey, "Enabled") is not int enabled || enabled != 1) continue;
            var list = ValidateList(slot, name => _registry.GetValue(SettingsHive.CurrentUser, slotKey, name), SourcePolicy, warnings);
            if (list != null) lists.Add(list);
        }

        return lists;
    }

    /// <summary>SharePoint-Listen aus der Installationsdatei (Abschnitt SharePointListen, ein Eintrag je Platz).</summary>
    private static List<ListSourceSettings> ReadJsonLists(Dictionary<string, JsonElement> json, string source, List<string> warnings)
    {
        // Slot numbers are 1-based array positions, including skipped non-object entries. Property
        // lookups inside an entry are case-sensitive.
        var lists = new List<ListSourceSettings>();
        if (!json.TryGetValue(ListsSection, out var array) || array.ValueKind != JsonValueKind.Array) return lists;
        var slot = 0;
        foreach (var element in array.EnumerateArray())
        {
            slot++;
            if (element.ValueKind != JsonValueKind.Object) continue;
            // The same value mapping as Machine: booleans become 1/0, non-Int32 numbers become
            // null, and arrays, objects and null become null.
            object? JsonValue(string n) => element.TryGetProperty(n, out var v) ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.TryGetInt32(out var x) ? x : null,
                JsonValueKind.True => 1,
                JsonValueKind.False => 0,
                _ => null
            } : null;
            // JSON lists are enabled unless Enabled is explicitly 0 or false; a missing Enabled
            // includes the list. Policy slots, by contrast, need Enabled = 1.
            if (JsonValue("Enabled") is int en && en == 0) continue;
            var list = ValidateList(slot, JsonValue, source, warnings);
            if (list != null) lists.Add(list);
        }

        return lists;
    }

    /// <summary>Prüft eine SharePoint-Liste (gemeinsam für Richtlinie und Installationsdatei): Buchstabe D–Z, Website-URL
    /// auf .sharepoint.com mit https, Liste, Personen- und URL-Feld Pflicht, optionaler CAML-Zusatzfilter, Titelfeld,
    /// Anzeigename, Zugriffsmodus und Aktualisierungsintervall.</summary>
    public static ListSourceSettings? ValidateList(int slot, Func<string, object?> get, string source, List<string> warnings)
    {
        // Checks run in order: the letter, then the site URL, then all three required fields, then
        // the optional CAML filter. The first failing stage skips the list. Later values are only
        // trimmed or defaulted.
        var where = $"SharePoint-Liste {slot} ({source})";

        string? Required(string name, string label)
        {
            var value = Str(get(name));
            if (string.IsNullOrEmpty(value))
            {
                warnings.Add($"{where}: {label} fehlt, die Liste wird nicht eingebunden.");
                return null;
            }

            return value;
        }

        var rawLetter = Str(get("Letter"));
        var letter = ValidLetter(rawLetter);
        if (letter == null)
        {
            warnings.Add($"{where}: ungültiger Laufwerksbuchstabe „{rawLetter}“ (erlaubt D bis Z), die Liste wird nicht eingebunden.");
            return null;
        }

        var siteUrl = Str(get("SiteUrl"))?.TrimEnd('/');
        if (string.IsNullOrEmpty(siteUrl) || !Uri.TryCreate(siteUrl, UriKind.Absolute, out var siteUri) ||
            siteUri.Scheme != Uri.UriSchemeHttps || !siteUri.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"{where}: „{siteUrl}“ ist keine gültige SharePoint-Online-Website-URL (https://….sharepoint.com/…), die Liste wird nicht eingebunden.");
            return null;
        }

        // All three lookups run before the combined check, so each missing field gets its own
        // warning. If both List and UrlField are missing, two warnings are added.
        var listId = Required("List", "Liste");
        var personField = Required("PersonField", "Personenfeld");
        var urlField = Required("UrlField", "URL-Feld");
        if (listId == null || personField == null || urlField == null) return null;

        var extraCaml = Str(get("ExtraCaml"));
        if (!string.IsNullOrEmpty(extraCaml))
        {
            // A non-null return is treated as an error description and skips the list. An empty or
            // blank filter is not validated and is stored as null.
            var camlError = CamlFilter.Validate(extraCaml);
            if (camlError != null)
            {
                warnings.Add($"{where}: CAML-Zusatzfilter ungültig ({camlError}), die Liste wird nicht eingebunden.");
                return null;
            }
        }

        // The warning location includes the slot and source. The fallback is
        // ListSourceSettings.DefaultRefreshMinutes.
        var refresh = Minutes(get("RefreshMinutes"), ListSourceSettings.DefaultRefreshMinutes, where, warnings);
        // A blank TitleField becomes "Title". A missing AccessMode means ReadWrite here, while an
        // unknown AccessMode text still gives ReadOnly through Mode.
        var titleField = Str(get("TitleField"));
        var displayName = Str(get("DisplayName"));
        return new ListSourceSettings
        {
            Slot = slot,
            Letter = letter,
            SiteUrl = siteUrl,
            List = listId,
            PersonField = personField,
            UrlField = urlField,
            TitleField = string.IsNullOrEmpty(titleField) ? "Title" : titleField,
            ExtraCaml = string.IsNullOrEmpty(extraCaml) ? null : extraCaml,
            DisplayName = string.IsNullOrEmpty(displayName) ? null : displayName,
            AccessMode = Mode(get("AccessMode"), AccessMode.ReadWrite),
            RefreshMinutes = refresh,
            Source = source
        };
    }

    /// <summary>
    /// The first entry with a letter keeps it, and because both readers add lists in ascending slot
    /// order, the lower slot wins. Letters are compared only within the lists; drive letters are
    /// deduplicated separately.
    /// </summary>
    private static List<ListSourceSettings> RemoveDuplicateListLetters(List<ListSourceSettings> lists, List<string> warnings)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ListSourceSettings>();
        foreach (var list in lists)
        {
            if (seen.Add(list.Letter)) result.Add(list);
            else warnings.Add($"SharePoint-Liste {list.Slot}: Buchstabe {list.Letter}: ist bereits einer anderen Liste zugeordnet, die Liste wird übersprungen.");
        }

        return result;
    }

    /// <summary>
    /// Same first-wins rule for drives, in slot order. The comparison is case-insensitive, although
    /// Validate has already upper-cased every letter.
    /// </summary>
    private static List<DriveMapping> RemoveDuplicateLetters(List<DriveMapping> drives, List<string> warnings)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<DriveMapping>();
        foreach (var drive in drives)
        {
            if (seen.Add(drive.Letter)) result.Add(drive);
            else warnings.Add($"Laufwerksplatz {drive.Slot}: Buchstabe {drive.Letter}: ist bereits einem anderen Platz zugeordnet, Zuordnung wird übersprungen.");
        }

        return result;
    }
}
