/*
 * Holds a fixed table of agent settings and the helpers that turn it into UI pages, validation,
 * config.json content and a group-policy guide. Each row ties a configuration key to a UI page and
 * group, a group-policy category and title, a value kind with its range or choices, a default and
 * an effect on the running agent; small factory methods build most rows, and All is the one list
 * that Find, OnPage, GpoList and PendingRestart scan. Current reads a same-named public property
 * of MachineSettings by reflection, Check and CheckRelations vet UI input, and ApplyEdits uses
 * ToJson to write only non-default values into a copy of the machine configuration. Edits are
 * skipped for locked sources and GPO-only keys. All state is static and read-only.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.Policy;

/// <summary>Katalog der Einstellungen, die der Agent ausliest: je Zeile Seite, Gruppe, Standard, Bereich, Einheit und Wirkung. Grundlage für die Konfiguration und die Gruppenrichtlinien.</summary>
public static class SettingCatalog
{
    /// <summary>
    /// Page titles are compared with plain ordinal string equality in OnPage, so every row must use
    /// these constants verbatim for it to show up on its page.
    /// </summary>
    public const string PageConnection = "Verbindung und Anmeldung";

    /// <summary>
    /// No row in All uses this page; it is referenced only by MachinePolicyPages for the two
    /// license policies.
    /// </summary>
    public const string PageLicense = "Lizenz";

    /// <summary>
    /// Same text as CatRefresh, so the refresh rows use one string as both page title and policy
    /// category.
    /// </summary>
    public const string PageRefresh = "Aktualisierung der Zuordnungen";

    /// <summary>
    /// Identical in text to CatWrite, but the write page also carries rows filed under other
    /// categories.
    /// </summary>
    public const string PageWrite = "Schreiben";

    /// <summary>
    /// Same text as CatTransfer; the ResourceProfile row on this page is nevertheless filed under
    /// CatGeneral.
    /// </summary>
    public const string PageTransfer = "Übertragung";
    /// <summary>
    /// Every row on this page uses CatCache as its policy category, so page and category differ in
    /// wording only.
    /// </summary>
    public const string PageStorage = "Speicher und Cache";

    /// <summary>Seite Terminalserver: Ablage ungesendeter Inhalte sowie Abmelden und Read-Cache.</summary>
    public const string PageTerminalServer = "Terminalserver";

    /// <summary>Benachrichtigung bei lange ausstehenden Änderungen, Quarantäne, verwaiste Uploads.</summary>
    public const string PageStuck = "Hängende Uploads";

    /// <summary>
    /// Collects rows from three categories (CatLog, CatGeneral, CatPerf); CatLog and CatPerf are
    /// also passed as the group name of their rows.
    /// </summary>
    public const string PageLog = "Protokoll und Leistungsmessung";

    /// <summary>Kategorien der Gruppenrichtlinien.</summary>
    private const string CatGeneral = "Allgemein";

    /// <summary>
    /// Category strings are only stored into GpoCategory and are not read anywhere else in this
    /// class; CatCache also covers ClearReadCacheOnLogoff on the terminal-server page.
    /// </summary>
    private const string CatCache = "Cache";
    /// <summary>
    /// Used by rows on three pages: write, terminal server and stuck uploads.
    /// </summary>
    private const string CatWrite = "Schreiben";
    /// <summary>
    /// Also passed as the group name for the retention and debug rows on the log page.
    /// </summary>
    private const string CatLog = "Protokoll";
    /// <summary>
    /// Shares its text with PageRefresh.
    /// </summary>
    private const string CatRefresh = "Aktualisierung der Zuordnungen";
    /// <summary>
    /// Used both as category and as group name for the performance rows.
    /// </summary>
    private const string CatPerf = "Leistungsmessung";
    /// <summary>
    /// Applies to all transfer rows except ResourceProfile, which sits under CatGeneral.
    /// </summary>
    private const string CatTransfer = "Übertragung";

    /// <summary>
    /// Builds a Number row; min and max become the inclusive range Check enforces, def is the
    /// integer default compared by ToJson and GpoList. Unit defaults to empty and effect to
    /// Immediate unless a caller passes another.
    /// </summary>
    private static SettingDefinition Num(string key, string policy, string cat, string title, string page, string group,
        string label, string help, int min, int max, int def, string unit = "",
        SettingEffect effect = SettingEffect.Immediate) =>
        new()
        {
            Key = key, Policy = policy, GpoCategory = cat, GpoTitle = title, Page = page, Group = group,
            Label = label, Help = help, Kind = SettingKind.Number, Min = min, Max = max, Default = def, Unit = unit, Effect = effect
        };

    /// <summary>
    /// Builds a Toggle row whose bool default is stored as 0 or 1 in Default with range 0..1;
    /// Current, ToJson and DefaultValue compare against DefaultToggle of SettingDefinition rather
    /// than this integer.
    /// </summary>
    private static SettingDefinition Toggle(string key, string policy, string cat, string title, string page, string group,
        string label, string help, bool def, SettingEffect effect = SettingEffect.Immediate) =>
        new()
        {
            Key = key, Policy = policy, GpoCategory = cat, GpoTitle = title, Page = page, Group = group,
            Label = label, Help = help, Kind = SettingKind.Toggle, Min = 0, Max = 1, Default = def ? 1 : 0, Effect = effect
        };

    /// <summary>
    /// Builds a Choice row whose range is the index span of the choices, e.g. three labels give Min
    /// 0 and Max 2; def is an index into the same array.
    /// </summary>
    private static SettingDefinition Choice(string key, string policy, string cat, string title, string page, string group,
        string label, string help, string[] choices, int def, SettingEffect effect = SettingEffect.Immediate) =>
        new()
        {
            Key = key, Policy = policy, GpoCategory = cat, GpoTitle = title, Page = page, Group = group,
            Label = label, Help = help, Kind = SettingKind.Choice, Min = 0, Max = choices.Length - 1, Default = def,
            Choices = choices, Effect = effect
        };

    /// <summary>
    /// Builds a Text row; Min, Max and Default stay unset, and a null def makes Current and
    /// DefaultValue fall back to an empty string.
    /// </summary>
    private static SettingDefinition Text(string key, string policy, string cat, string title, string page, string group,
        string label, string help, string? def = null, SettingEffect effect = SettingEffect.Immediate) =>
        new()
        {
            Key = key, Policy = policy, GpoCategory = cat, GpoTitle = title, Page = page, Group = group,
            Label = label, Help = help, Kind = SettingKind.Text, DefaultText = def, Effect = effect
        };

    /// <summary>Seiten, die allgemein aus dem Katalog aufgebaut werden, in ihrer Reihenfolge.</summary>
    public static IReadOnlyList<string> GenericPages { get; } =
    [
        SettingCatalog.PageRefresh,
        SettingCatalog.PageWrite,
        SettingCatalog.PageTransfer,
        SettingCatalog.PageStorage,
        SettingCatalog.PageTerminalServer,
        SettingCatalog.PageStuck,
        SettingCatalog.PageLog,
    ];

    /// <summary>
    /// Catalog order matters: OnPage yields rows in this order and GpoList's GroupBy keeps each
    /// policy at the position of its first row, with rows sharing a Policy name printed together as
    /// fields of one policy. Find returns the first row whose key matches case-insensitively. Rows
    /// with Effect Restart are the ones PendingRestart reports; RemountAll is set on the connection
    /// rows and ResourceProfile.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> All { get; } =
    [
        //
        // Allgemein – Verbindung und Anmeldung
        //
        new SettingDefinition
        {
            // The connection rows are written out in full because they set Dedicated = true, which
            // OnPage filters out; ClientId and TenantId share the policy AppRegistration and have
            // no DefaultText, so their default is an empty string.
            Key = "ClientId",
            Policy = "AppRegistration",
            GpoCategory = CatGeneral,
            GpoTitle = "App-Registrierung (Client-ID und Tenant-ID)",
            Page = SettingCatalog.PageConnection,
            Group = "",
            Label = "Client-ID (Anwendungs-ID)",
            Help = "Anwendungs-ID der App-Registrierung in Microsoft Entra ID (GUID).",
            Kind = SettingKind.Text,
            Effect = SettingEffect.RemountAll,
            Dedicated = true,
        },
        new SettingDefinition
        {
            Key = "TenantId",
            Policy = "AppRegistration",
            GpoCategory = CatGeneral,
            GpoTitle = "App-Registrierung (Client-ID und Tenant-ID)",
            Page = SettingCatalog.PageConnection,
            Group = "",
            Label = "Tenant-ID",
            Help = "Tenant als GUID oder Domäne, z. B. musterfirma.onmicrosoft.com.",
            Kind = SettingKind.Text,
            Effect = SettingEffect.RemountAll,
            Dedicated = true,
        },
        new SettingDefinition
        {
            Key = "LoginMethod",
            Policy = "LoginMethod",
            GpoCategory = CatGeneral,
            GpoTitle = "Anmeldemethode",
            Page = SettingCatalog.PageConnection,
            Group = "",
            Label = "Anmeldemethode",
            Help = "Auf Mehrbenutzer-Hosts (Windows Server, Enterprise für mehrere Sitzungen, mehr als eine angemeldete Sitzung) meldet sich LorvaLin.Drive immer im Browser an.",
            Kind = SettingKind.Choice,
            Min = 0,
            Max = 3,
            Choices = ["Automatisch", "Nur Browser", "Windows-Kontomanager ohne Browser-Rückfall (früherer Wert)", "Windows-Kontomanager"],
            Default = 0,
            Effect = SettingEffect.RemountAll,
            Dedicated = true,
        },

        //
        // Aktualisierung der Zuordnungen
        //
        Num("MappingRefreshMinutes", "MappingRefresh", CatRefresh, "Aktualisierung der Zuordnungen", SettingCatalog.PageRefresh, "Automatisch ermittelte Laufwerke", "Intervall",
            "Wie oft Teams-Automatik, Website-Suche und SharePoint-Listen neu ermittelt werden. 0 = aus (nur beim Start, bei Ereignissen und über „Jetzt aktualisieren“); Werte von 1 bis 4 gelten als 5. Ein eigenes Intervall der Quelle hat Vorrang.",
            0, 1440, 30, "Minuten"),
        Toggle("MappingRefreshOnEvents", "MappingRefresh", CatRefresh, "Aktualisierung der Zuordnungen", SettingCatalog.PageRefresh, "Automatisch ermittelte Laufwerke", "Ereignisgesteuert",
            "Zusätzlich nach Anmeldung, Netzrückkehr, Aufwachen und Entsperren aktualisieren, wenn der letzte Erfolg über 5 Minuten her ist.", true),
        Toggle("MappingAutoRemove", "MappingRefresh", CatRefresh, "Aktualisierung der Zuordnungen", SettingCatalog.PageRefresh, "Automatisch ermittelte Laufwerke", "Automatisch entfernen",
            "Weggefallene Teams, Websites und Listeneinträge verschwinden beim nächsten erfolgreichen Durchlauf. Aus: nur vormerken. Ordner mit offenen Dateien oder ungesendeten Änderungen werden nie entfernt; bei Fehlern, leeren oder unvollständigen Antworten wird nichts entfernt.", true),

        //
        // Seite Schreiben – Durchsetzung, Ruhezeit, Versionierung, Datenbanken, Sicherung
        //
        Toggle("AllowWrite", "AllowWrite", CatWrite, "Schreiben erlauben (globaler Schreibschalter)", SettingCatalog.PageWrite, "Schreiben", "Schreiben erlauben (globaler Schreibschalter)",
            "Aus: alle Laufwerke schreibgeschützt (Notbremse), unabhängig vom Zugriffsmodus. Bereits erfasste Änderungen werden weiter hochgeladen.", true),
        Num("UploadQuietSeconds", "UploadQuiet", CatWrite, "Ruhezeit vor dem Hochladen", SettingCatalog.PageWrite, "Schreiben", "Ruhezeit vor dem Hochladen",
            "So lange muss eine Datei unverändert sein, bevor sie hochgeladen wird. Fasst mehrere Speichervorgänge einer Anwendung zusammen.", 1, 3600, 3, "Sekunden"),
        Choice("VersioningMode", "VersioningMode", CatWrite, "Bibliotheken ohne Versionierung", SettingCatalog.PageWrite, "Schreiben", "Bibliotheken ohne Versionierung",
            "Ohne Versionierung lässt sich eine überschriebene Datei in SharePoint nicht wiederherstellen. Nur lesen: Schreiben wird dort verweigert.",
            ["Warnen", "Nur lesen (Schreiben verweigern)"], 0),
        Choice("FileDatabaseMode", "FileDatabaseMode", CatWrite, "Umgang mit dateibasierten Datenbanken", SettingCatalog.PageWrite, "Schreiben", "Dateibasierte Datenbanken (.mdb/.accdb)",
            "Access-Datenbanken vertragen keine Ablage, die Dateien als Ganzes hochlädt. Sperren: nur lesen.",
            ["Warnen", "Sperren (nur Lesen)"], 0),
        Text("BackupRoot", "BackupRoot", CatWrite, "Sicherungsordner", SettingCatalog.PageWrite, "Schreiben", "Sicherungsordner",
            "Hier landen Änderungen, die nicht hochgeladen werden können (z. B. Konflikte). Wird nie automatisch geleert. Leer = Unterordner „Sicherung“ im Benutzerordner des Caches.",
            effect: SettingEffect.Restart),

        //
        // Übertragung – Profil, Parallelität, Blockgröße/Schwelle, Bandbreite, Lesen in Bereichen
        //
        Choice("ResourceProfile", "ResourceProfile", CatGeneral, "Ressourcenprofil", SettingCatalog.PageTransfer, "Profil", "Ressourcenprofil",
            "Parallele Anfragen und Abgleichintervalle: Sparsam für viele Sitzungen je Host, Leistung für Einzelarbeitsplätze.",
            ["Standard", "Sparsam (viele Sitzungen je Host)", "Leistung (Einzelarbeitsplatz)"], 0,
            SettingEffect.RemountAll),
        Num("UploadParallelPerSession", "UploadParallelism", CatTransfer, "Parallele Übertragungen", SettingCatalog.PageTransfer, "Parallelität", "Je Sitzung",
            "Höchstzahl gleichzeitiger Übertragungen eines Benutzers.", 1, 64, 8, "", SettingEffect.Restart),
        Num("UploadParallelPerServer", "UploadParallelism", CatTransfer, "Parallele Übertragungen", SettingCatalog.PageTransfer, "Parallelität", "Je Server",
            "Gemeinsames Budget aller Sitzungen eines Rechners (auf Terminalservern teilen sich alle Benutzer Bandbreite und IP-Adresse).", 1, 64, 32, "", SettingEffect.Restart),
        Num("SmallFileThresholdKB", "TransferChunking", CatTransfer, "Blockgröße und Schwelle klein/groß", SettingCatalog.PageTransfer, "Kleine und große Dateien",
            "Schwelle klein/groß", "Bis zu dieser Größe wird eine Datei in einem Stück hochgeladen, darüber in Blöcken (Upload-Session).",
            0, 4096, 4096, "KB", SettingEffect.Restart),
        Num("UploadChunkKB", "TransferChunking", CatTransfer, "Blockgröße und Schwelle klein/groß", SettingCatalog.PageTransfer, "Kleine und große Dateien",
            "Blockgröße", "Größe der Blöcke bei großen Dateien. Microsoft Graph verlangt ein Vielfaches von 320 KB; andere Werte werden angepasst.",
            320, 61440, 10240, "KB", SettingEffect.Restart),
        //
        // Bandbreitenbegrenzung: je ein Grenzwert für Upload und Download
        //
        Num("UploadLimitKBps", "BandwidthLimit", CatTransfer, "Bandbreitenbegrenzung", SettingCatalog.PageTransfer, "Bandbreite",
            "Upload", "Höchste Upload-Rate dieses Rechners. 0 = keine Begrenzung.", 0, 10000000, 0, "KB/s", SettingEffect.Restart),
        Num("DownloadLimitKBps", "BandwidthLimit", CatTransfer, "Bandbreitenbegrenzung", SettingCatalog.PageTransfer, "Bandbreite",
            "Download", "Höchste Download-Rate dieses Rechners. 0 = keine Begrenzung.", 0, 10000000, 0, "KB/s", SettingEffect.Restart),
        Text("BandwidthWindows", "BandwidthLimit", CatTransfer, "Bandbreitenbegrenzung", SettingCatalog.PageTransfer, "Bandbreite",
            "Zeitfenster", "Wann die Begrenzung gilt, z. B. „Mo-Fr 07:00-18:00“; mehrere Fenster mit Semikolon trennen. Leer = immer.",
            effect: SettingEffect.Restart),
        Num("StreamingThresholdMB", "StreamingRead", CatTransfer, "Lesen in Bereichen (große Dateien)", SettingCatalog.PageTransfer, "Lesen",
            "Lesen in Bereichen ab", "Große, noch nicht zwischengespeicherte Dateien werden ab dieser Größe in Bereichen gelesen; die Anwendung muss nicht auf den vollständigen Download warten. 0 = aus.", 0, 1048576, 64, "MB"),

        //
        // Speicher und Cache – Ablage, Kontingent, Read-Cache, Budget/Reserve, Bremse, Massenkopie
        //
        Text("CacheRoot", "CacheRoot", CatCache, "Cache-Stammverzeichnis", SettingCatalog.PageStorage, "Ablage", "Cache-Stammverzeichnis",
            "Wo Directory- und Read-Cache, Protokoll, Überlauf und Sicherungsordner je Benutzer liegen (die SID wird als Unterordner angehängt). Nur lokale NTFS-Datenträger, z. B. D:\\LorvaLinCache; Netzwerkfreigaben und Wechseldatenträger sind nicht zulässig (der Agent weicht sonst auf den Standardort aus). Auf Terminalservern außerhalb von FSLogix. Nur ändern, wenn keine Uploads ausstehen. Umgebungsvariablen sind erlaubt.",
            MachineSettings.DefaultCacheRoot, SettingEffect.Restart),
        Num("CacheQuotaMB", "CacheQuota", CatCache, "Cache-Kontingent pro Benutzer", SettingCatalog.PageStorage, "Read-Cache", "Cache-Kontingent pro Benutzer",
            "Höchstgröße des Read-Caches je Benutzer; darüber werden die am längsten nicht benutzten Dateien entfernt. Geöffnete und ungesendete Dateien nie.", 100, 1000000, 2048, "MB"),
        Num("ReadCacheRetentionDays", "ReadCacheRetention", CatCache, "Haltedauer im Read-Cache", SettingCatalog.PageStorage, "Read-Cache", "Haltedauer im Read-Cache",
            "Nach so vielen Tagen ohne Zugriff wird eine Datei aus dem Read-Cache entfernt und beim nächsten Öffnen neu geladen.", 1, 3650, 14, "Tage"),
        Num("CacheBudgetGB", "CacheLimits", CatCache, "Cache-Budget und Volume-Reserve", SettingCatalog.PageStorage, "Budget und Reserve", "Cache-Budget",
            "Platz für Read-Cache und ungesendete Daten zusammen. 0 = Prozentwert unten gilt.", 0, 100000, 0, "GB"),
        Num("CacheBudgetPercent", "CacheLimits", CatCache, "Cache-Budget und Volume-Reserve", SettingCatalog.PageStorage, "Budget und Reserve", "Cache-Budget in Prozent des Volumes",
            "Gilt, wenn das Cache-Budget in GB 0 ist.", 1, 100, 20, "%"),
        Num("ReservePercent", "CacheLimits", CatCache, "Cache-Budget und Volume-Reserve", SettingCatalog.PageStorage, "Budget und Reserve", "Mindestreserve in Prozent",
            "So viel Platz bleibt auf dem Cache-Volume immer frei; der größere Wert aus Prozent und GB gilt.", 0, 90, 10, "%"),
        Num("ReserveMinGB", "CacheLimits", CatCache, "Cache-Budget und Volume-Reserve", SettingCatalog.PageStorage, "Budget und Reserve", "Mindestreserve in GB",
            "Mindestens so viel Platz bleibt frei.", 0, 10000, 20, "GB"),
        Num("MaxUnsentGB", "CacheLimits", CatCache, "Cache-Budget und Volume-Reserve", SettingCatalog.PageStorage, "Budget und Reserve", "Höchstmenge ungesendeter Daten je Sitzung",
            "Darüber werden neue Schreibvorgänge abgewiesen, bis hochgeladen ist. 0 = Cache-Budget gilt.", 0, 100000, 0, "GB"),
        Num("BrakeHighPercent", "WriteBrake", CatCache, "Bremse beim Schreiben", SettingCatalog.PageStorage, "Bremse beim Schreiben", "Obere Marke",
            "Ab diesem Füllstand des Budgets wird Schreiben verlangsamt, damit das Hochladen nachkommt.", 10, 99, 80, "%"),
        Num("BrakeLowPercent", "WriteBrake", CatCache, "Bremse beim Schreiben", SettingCatalog.PageStorage, "Bremse beim Schreiben", "Untere Marke",
            "Unter diesem Füllstand wird wieder mit voller Geschwindigkeit geschrieben. Mindestens 5 Prozentpunkte unter der oberen Marke.", 5, 98, 60, "%"),
        Choice("MassCopyMode", "MassCopy", CatCache, "Massenkopie", SettingCatalog.PageStorage, "Massenkopie", "Massenkopie-Modus",
            "Erkennt das Kopieren großer Datenmengen auf ein Laufwerk. Hinweis: Meldung im Infobereich. Begrenzen: zusätzlich gebremst.", ["Aus", "Hinweis", "Begrenzen"], 1),
        Num("MassCopyGB", "MassCopy", CatCache, "Massenkopie", SettingCatalog.PageStorage, "Massenkopie", "Schwelle Datenmenge",
            "Als Massenkopie gilt, was innerhalb des Zeitfensters diese Datenmenge oder die Dateianzahl übersteigt.", 1, 100000, 20, "GB"),
        Num("MassCopyFiles", "MassCopy", CatCache, "Massenkopie", SettingCatalog.PageStorage, "Massenkopie", "Schwelle Dateien",
            "Anzahl Dateien innerhalb des Zeitfensters.", 1, 10000000, 10000, "Dateien"),
        Num("MassCopyMinutes", "MassCopy", CatCache, "Massenkopie", SettingCatalog.PageStorage, "Massenkopie", "Zeitfenster",
            "Gleitendes Fenster für die beiden Schwellen.", 1, 1440, 60, "Minuten"),

        //
        // Terminalserver – Ablage ungesendeter Inhalte, Abmelden und Read-Cache
        //
        Choice("UnsentPlacement", "UnsentStorage", CatWrite, "Ablage ungesendeter Inhalte", SettingCatalog.PageTerminalServer, "Ungesendete Inhalte", "Ablage ungesendeter Inhalte",
            "Profil mit Überlauf: ungesendete Inhalte reisen mit dem Benutzerprofil (FSLogix) zum nächsten Host; reicht der Platz im Profil nicht, auf den Host. Nur lokal: immer auf dem Host.",
            ["Profil mit Überlauf auf den Host", "Nur lokal auf dem Host"], 0,
            SettingEffect.Restart),
        Num("UnsentProfileMaxMB", "UnsentStorage", CatWrite, "Ablage ungesendeter Inhalte", SettingCatalog.PageTerminalServer, "Ungesendete Inhalte", "Grenze im Profil",
            "Höchstmenge ungesendeter Inhalte im Profil; im FSLogix-Container höchstens 50 % des freien Platzes. Darüber Überlauf auf den Host.",
            0, 1048576, 10240, "MB", SettingEffect.Restart),
        Num("LogoffUploadSeconds", "LogoffUpload", CatWrite, "Abmeldung mit ungesendeten Daten", SettingCatalog.PageTerminalServer, "Abmelden", "Abmeldung mit ungesendeten Daten",
            "Beim Abmelden wird der Rest noch hochgeladen, wenn das voraussichtlich in dieser Zeit gelingt; sonst bleibt er im Journal und wird bei der nächsten Anmeldung übertragen. 0 = Abmeldung nie aufhalten.",
            0, 120, 30, "Sekunden"),
        Toggle("ClearReadCacheOnLogoff", "ClearReadCacheOnLogoff", CatCache, "Read-Cache bei Abmeldung leeren", SettingCatalog.PageTerminalServer, "Abmelden", "Read-Cache bei Abmeldung leeren",
            "Für Hosts ohne dauerhafte Benutzerdaten. Ungesendete Änderungen sind davon nie betroffen.", false),

        //
        // Hängende Uploads – Benachrichtigung bei lange ausstehenden Änderungen, Quarantäne, verwaiste Uploads
        //
        Num("PendingNotifyMinutes", "PendingNotify", CatWrite, "Benachrichtigung bei lange ausstehenden Änderungen", SettingCatalog.PageStuck, "Benachrichtigung", "Benachrichtigung bei lange ausstehenden Änderungen",
            "Hinweis im Infobereich, wenn Änderungen länger als so viele Minuten nicht hochgeladen werden können. 0 = aus.", 0, 1440, 15, "Minuten"),
        Text("QuarantineRoot", "QuarantineAndOrphans", CatWrite, "Quarantäne und verwaiste Uploads", SettingCatalog.PageStuck, "Quarantäne", "Quarantäne (Ordner bzw. Freigabe)",
            "Ziel für „Einzeln auslagern“ und den Not-Aus; je Benutzer ein Unterordner mit der SID. Leer = Ordner „Quarantaene“ im Benutzerordner des Caches."),
        Text("OrphanShare", "QuarantineAndOrphans", CatWrite, "Quarantäne und verwaiste Uploads", SettingCatalog.PageStuck, "Quarantäne", "Freigabe für verwaiste Uploads",
            "Freigabe, in die das Admin-Kit verwaiste Uploads exportiert; der Agent übernimmt dort abgelegte Uploads seines Benutzers beim Start. Leer = aus."),

        //
        // Protokoll und Leistungsmessung – Aufbewahrung, Debug, Tray, Leistungsindikatoren, Schrittzeiten
        //
        Num("LogRetentionDays", "LogRetention", CatLog, "Aufbewahrung des Protokolls", SettingCatalog.PageLog, CatLog, "Aufbewahrung in Tagen",
            "Jeder Benutzer hat ein eigenes Protokoll; ältere Einträge werden gelöscht.", 1, 3650, 30, "Tage"),
        Num("LogMaxMB", "LogRetention", CatLog, "Aufbewahrung des Protokolls", SettingCatalog.PageLog, CatLog, "Höchstgröße",
            "Höchstgröße des Protokolls je Benutzer.", 10, 100000, 200, "MB"),
        Toggle("DebugLogging", "DebugLogging", CatGeneral, "Ausführliches Protokoll (Debug)", SettingCatalog.PageLog, CatLog, "Ausführliches Protokoll (Debug)",
            "Nur zur Fehlersuche einschalten; das Protokoll wächst deutlich schneller.", false),
        Toggle("ShowTray", "ShowTray", CatGeneral, "Tray-Programm anzeigen", SettingCatalog.PageLog, "Infobereich", "Tray-Programm anzeigen",
            "Aus: kein Symbol im Infobereich; die Laufwerke funktionieren unverändert, Meldungen sieht der Benutzer dann nicht.", true),
        Toggle("PerfCountersEnabled", "PerfCounters", CatPerf, "Leistungsindikatoren aktiv", SettingCatalog.PageLog, CatPerf, "Leistungsindikatoren aktiv",
            "Windows-Leistungsindikatoren der Kategorie „LorvaLin.Drive“ (perfmon, logman). Vor dauerhafter Aufzeichnung den Betriebsrat beteiligen.", true),
        Toggle("PerfUserNames", "PerfUserNames", CatPerf, "Benutzernamen in Leistungsindikatoren", SettingCatalog.PageLog, CatPerf, "Benutzernamen in Leistungsindikatoren",
            "Instanznamen mit Benutzernamen statt Sitzungs-ID. Auf Terminalservern für alle Benutzer sichtbar – nur mit gutem Grund einschalten.", false),
        Num("SlowOperationMs", "SlowOperation", CatPerf, "Schwellwert langsame Operation", SettingCatalog.PageLog, CatPerf, "Schwellwert langsame Operation",
            "Ab dieser Dauer zählt eine Dateioperation in den Leistungsindikatoren als langsam.", 100, 600000, 2000, "ms"),
        Toggle("StepTimingEnabled", "StepTiming", CatPerf, "Schrittzeiten aktiv", SettingCatalog.PageLog, CatPerf, "Schrittzeiten aktiv",
            "Teilzeiten je Verarbeitungsschritt messen (Fehlersuche bei Langsamkeit). Aus: nur Gesamtdauer.", true),
        Num("SlowLogMs", "SlowLog", CatPerf, "Schwellwert Protokoll langsamer Vorgänge", SettingCatalog.PageLog, CatPerf, "Schwellwert Protokoll langsamer Vorgänge",
            "Vorgänge ab dieser Dauer werden mit ihren Schrittzeiten protokolliert (ohne Dateinamen). 0 = aus.", 0, 600000, 500, "ms"),
    ];

    /// <summary>Einstellungen, die nur per Richtlinie festgelegt werden; Änderungen der Bedienoberfläche übernimmt die Computerkonfiguration dafür nicht.</summary>
    public static IReadOnlyDictionary<string, string> GpoOnly { get; } = new Dictionary<string, string>
    {
        ["EmergencyStopAllowed"] = "„Not-Aus erlauben“: Der Not-Aus nimmt ungesendete Inhalte aus dem normalen Upload (Quarantäne). Er darf nur existieren, wenn die Organisation ihn per Computerrichtlinie freigibt, und wird nur im Admin-Kit über den Admin-Kanal ausgelöst (Regel 5, E-25). Der Agent liest den Wert deshalb nie aus config.json.",
    };

    /// <summary>Computerrichtlinien und die Seite, auf der sie stehen.</summary>
    public static IReadOnlyDictionary<string, string> MachinePolicyPages { get; } = new Dictionary<string, string>
    {
        ["LicenseKey"] = SettingCatalog.PageLicense,
        ["LicenseFile"] = SettingCatalog.PageLicense,
    };

    /// <summary>Nutzerbezogene Richtlinien und ihre Anzeigenamen.</summary>
    public static IReadOnlyDictionary<string, string> UserPolicies { get; } = new Dictionary<string, string>
    {
        ["Drive"] = "Laufwerke",
        ["TeamsAutomation"] = "Teams-Automatik",
        ["TeamsFilter"] = "Teams-Automatik",
        ["TeamsShowArchived"] = "Teams-Automatik",
        ["TeamsChannels"] = "Teams-Automatik",
        ["OneDriveDrive"] = "OneDrive",
        ["SiteSearch"] = "Website-Suche",
        ["SiteSearchTypes"] = "Website-Suche",
        ["SiteSearchFilter"] = "Website-Suche",
        ["SiteSearchLibraries"] = "Website-Suche",
        ["SiteSearchMembership"] = "Website-Suche",
        ["ListSource"] = "SharePoint-Liste",
    };

    /// <summary>
    /// Linear, case-insensitive ordinal scan of All, e.g. "uploadquietseconds" finds
    /// UploadQuietSeconds; an unknown key returns null, which ApplyEdits uses to skip the edit.
    /// </summary>
    public static SettingDefinition? Find(string key) =>
        All.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Einstellungen einer Seite in Katalogreihenfolge (innerhalb einer Kategorie/Gruppe hintereinander).</summary>
    public static IEnumerable<SettingDefinition> OnPage(string page) =>
        All.Where(d => d.Page == page && !d.Dedicated);

    /// <summary>Aktueller Wert einer Einstellung aus den zusammengeführten Einstellungswerten.</summary>
    public static object Current(SettingDefinition d, MachineSettings m)
    {
        // Reflection looks up a public instance property with exactly the row's key as its name;
        // if MachineSettings has no such property or it holds null, value becomes null.
        var value = typeof(MachineSettings).GetProperty(d.Key, BindingFlags.Instance | BindingFlags.Public)?.GetValue(m);
        // Only Text rows get a fallback here (DefaultText or an empty string); a null for other
        // kinds drops through to the default arm of the switch below.
        value ??= d.Kind == SettingKind.Text ? d.DefaultText ?? "" : null;
        // A value is accepted only when its runtime type fits the kind: bool for Toggle, int or
        // any enum for Number and Choice (the enum converted to its integer), string for Text. Any
        // other combination, such as a long or a missing property, yields the row's default, so
        // the result is always a boxed bool, int or string.
        return (d.Kind, value) switch
        {
            (SettingKind.Toggle, bool b) => b,
            (SettingKind.Number or SettingKind.Choice, int i) => i,
            (SettingKind.Number or SettingKind.Choice, Enum e) => Convert.ToInt32(e, CultureInfo.InvariantCulture),
            (SettingKind.Text, string s) => s,
            _ => d.Kind switch
            {
                SettingKind.Toggle => d.DefaultToggle,
                SettingKind.Text => d.DefaultText ?? "",
                _ => (object)d.Default,
            },
        };
    }

    /// <summary>Prüft einen Eintrag der Bedienoberfläche. Gibt einen deutschen Hinweis zurück oder null, wenn der Wert zulässig ist.</summary>
    public static string? Check(SettingDefinition d, object value)
    {
        // Only Number and Choice rows are validated here; limits between settings are left to
        // CheckRelations.
        switch (d.Kind)
        {
            // Numbers may arrive as text typed in the UI or as already converted values, so both
            // are turned into text first.
            case SettingKind.Number:
                // Null becomes empty text; trimming and removing every dot lets German grouping
                // pass, e.g. "10.240" becomes "10240".
                var text = ((value as string) ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
                    .Trim().Replace(".", "", StringComparison.Ordinal);
                // NumberStyles.Integer allows surrounding whitespace and a leading sign but no
                // group separators, so "10,240" or empty text fails with the range hint.
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    return $"„{d.Label}“: bitte eine ganze Zahl von {d.RangeDisplay} eingeben.";
                // The range is inclusive on both ends, e.g. UploadQuietSeconds rejects 0 because
                // its minimum is 1; the rejected number is echoed with German digit grouping.
                if (number < d.Min || number > d.Max)
                    return $"„{d.Label}“: {number.ToString("N0", CultureInfo.GetCultureInfo("de-DE"))} liegt außerhalb von {d.RangeDisplay}.";
                // Null signals an acceptable value to the caller.
                return null;
            // Choice values must already be an int index; a numeric string is rejected here even
            // if it names a valid entry.
            case SettingKind.Choice:
                // The bound is the actual length of Choices, so an index from 0 to Count − 1
                // passes.
                return value is int choice && choice >= 0 && choice < d.Choices.Count
                    ? null : $"„{d.Label}“: bitte einen Eintrag wählen.";
            // Toggle and Text rows are always accepted at this point.
            default:
                return null;
        }
    }

    /// <summary>Wertebeziehungen über mehrere Einstellungen. Liefert beim Speichern je eine Hinweismeldung (Mindestabstand Bremsmarken).</summary>
    public static IEnumerable<string> CheckRelations(Func<string, object> value)
    {
        // The callback returns the UI value for a key; both marks must parse through Int before
        // anything is compared, and an unparseable mark yields nothing, since Check reports it
        // already. The low mark must be at most high − 5, e.g. high 80 allows low up to 75, while
        // low 76 produces the message.
        if (Int(value("BrakeLowPercent")) is { } low && Int(value("BrakeHighPercent")) is { } high && low > high - 5)
            yield return $"„Untere Marke“ der Bremse ({low} %) muss mindestens 5 Prozentpunkte unter der „Oberen Marke“ ({high} %) liegen.";

    }

    /// <summary>
    /// Parses the same way as Check (trim, drop dots, invariant integer), accepting int or numeric
    /// text; anything else, null included, gives null.
    /// </summary>
    private static int? Int(object? v) => v switch
    {
        int i => i,
        string s when int.TryParse(s.Trim().Replace(".", "", StringComparison.Ordinal), NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) => r,
        _ => null,
    };

    /// <summary>Wert als JSON-Baustein für config.json. Einstellungen mit Standardwert werden weggelassen, damit die Datei klein bleibt.</summary>
    public static JsonNode? ToJson(SettingDefinition d, object? value) => d.Kind switch
    {
        SettingKind.Toggle => (value is true) != d.DefaultToggle ? JsonValue.Create(value is true) : null,
        SettingKind.Choice => (value as int? ?? d.Default) is var c && c != d.Default ? JsonValue.Create(c) : null,
        SettingKind.Number => Int(value) is { } n && n != d.Default ? JsonValue.Create(n) : null,
        _ => ((value as string) ?? "").Trim() is { Length: > 0 } s
              && !string.Equals(s, d.DefaultText, StringComparison.OrdinalIgnoreCase) ? JsonValue.Create(s) : null,
    };

    /// <summary>Standardwert einer Einstellung.</summary>
    public static object DefaultValue(SettingDefinition d) => d.Kind switch
    {
        SettingKind.Toggle => d.DefaultToggle,
        SettingKind.Text => d.DefaultText ?? "",
        _ => d.Default,
    };

    /// <summary>Quelle einer Einstellung in Klartext für die Bedienoberfläche (Ebene).</summary>
    public static string SourceLabel(string source) => source switch
    {
        // Richtlinien nennen ihre Ebene (Computer/Benutzer); Quellen ohne Ebene bleiben zur Verträglichkeit.
        "Richtlinie" or "Richtlinie (Computer)" => "Von der Organisation festgelegt (Gruppenrichtlinie, Computer)",
        "Richtlinie (Benutzer)" => "Von der Organisation festgelegt (Gruppenrichtlinie, Benutzer)",
        "Installation" => "Von der Organisation festgelegt (bei der Installation)",
        "config.json" => "lokal (config.json für alle Benutzer)",
        "Benutzerkonfiguration" => "lokal (Benutzerkonfiguration)",
        _ => "Standardwert",
    };

    /// <summary>Von der Organisation festgelegte Einstellungen sind in der Bedienoberfläche gesperrt. Die Prüfung gilt für jede Richtlinienebene (Computer und Benutzer) und die Installation.</summary>
    public static bool IsLocked(string source) => ConfigurationLoader.IsPolicy(source) || source == "Installation";

    /// <summary>Baut aus der Computerkonfiguration und den Änderungen der Bedienoberfläche die neue Computerkonfiguration (nur vom Standardwert abweichende Einstellungen). Gesperrte und nur per Richtlinie festgelegte Einstellungen bleiben unverändert.</summary>
    public static JsonObject ApplyEdits(JsonObject machine, IReadOnlyDictionary<string, string> sources, IReadOnlyDictionary<string, object> edits)
    {
        // Edits go into a deep copy, so the caller's machine object stays unchanged, and keys not
        // present in edits keep whatever entries they already had.
        var result = (JsonObject)machine.DeepClone();
        // Each edit is handled on its own; none depends on another edit's outcome.
        foreach (var (key, value) in edits)
        {
            // GPO-only keys are dropped before the catalog lookup, so a UI value for them never
            // reaches config.json.
            if (GpoOnly.ContainsKey(key)) continue;
            // Edits whose key is not in the catalog return null here and are skipped below.
            var d = Find(key);
            // A key whose recorded source IsLocked reports as locked (any policy level or the
            // installation) is left as it is in the copy, even if the UI sent a value.
            if (d is null || IsLocked(sources.GetValueOrDefault(key)!)) continue;
            // ToJson returns null when the edited value equals the default: toggles compare true
            // or not true against DefaultToggle, a non-int choice falls back to the default index,
            // numbers go through Int, and text is trimmed and compared case-insensitively with
            // DefaultText, with empty text also dropped.
            var node = ToJson(d, value);
            // Writing under d.Key keeps the catalog's spelling whatever casing the edit used; a
            // null node removes the key, e.g. UploadQuietSeconds edited back to 3 deletes it,
            // while 5 stores 5.
            if (node is not null) result[d.Key] = node;
            else result.Remove(d.Key);
        }
        // The result holds the untouched earlier entries plus the non-default values of every
        // applied edit.
        return result;
    }

    /// <summary>Normalisierung für Wertevergleiche (Leerraum, Groß-/Kleinschreibung).</summary>
    private static object? Normalize(object? v) => v is string s ? s.Trim().ToUpperInvariant() : v;

    /// <summary>Anleitung für die Gruppenrichtlinienverwaltung: je Richtlinie die Werte der Konfiguration, die vom Standard abweichen.</summary>
    public static string GpoList(MachineSettings m)
    {
        // Builds a plain-text guide line by line for admins to copy into the group-policy editor.
        var sb = new System.Text.StringBuilder();
        // The first three lines are a fixed header that appears whether or not any policy follows.
        sb.AppendLine("LorvaLin.Drive – Gruppenrichtlinien-Einstellungen zur aktuellen Konfiguration (nur Werte, die vom Standard abweichen).");
        sb.AppendLine("Gruppenrichtlinienverwaltung › Gruppenrichtlinienobjekt bearbeiten › die genannte Richtlinie „Aktiviert“ und die Werte eintragen.");
        // This header line also tells the reader that unnamed fields stay at their default and
        // that the license key is left out.
        sb.AppendLine("Felder einer Richtlinie, die hier nicht genannt sind, auf ihrem Standardwert lassen. Der CBFS-Lizenzschlüssel ist nicht enthalten.");
        // Records whether at least one policy group was printed, so the closing note below appears
        // only when none was.
        var any = false;
        // Rows are grouped by policy name in first-appearance order, e.g. CacheLimits collects its
        // five rows from CacheBudgetGB through MaxUnsentGB into one group.
        foreach (var group in All.GroupBy(d => d.Policy))
        {
            // Materialized once so the list pattern and the index [0] below work on the same
            // snapshot.
            var definitions = group.ToList();
            // Normalize trims and uppercases strings, so text differing only in case or
            // surrounding spaces counts as unchanged; ints and bools compare by value through
            // boxed Equals.
            var changed = definitions.Where(d => !EqualityComparer<object?>.Default.Equals(Normalize(Current(d, m)), Normalize(DefaultValue(d)))).ToList();
            // A policy whose fields all sit at their defaults is left out of the guide entirely.
            if (changed.Count == 0) continue;
            // At least one printed policy suppresses the closing note about defaults.
            any = true;
            // A blank line separates each policy block from the one before.
            sb.AppendLine();
            // A policy made of exactly one Toggle row is printed as enabled or disabled by itself,
            // e.g. AllowWrite switched off gives "Deaktiviert"; MappingRefresh does not qualify
            // because it also has a Number row.
            if (definitions is [{ Kind: SettingKind.Toggle } single]) { sb.AppendLine($"{single.GpoPath}: {(Current(single, m) is true ? "Aktiviert" : "Deaktiviert")}"); continue; }
            // Other policies are named once, using the first row's GpoPath, and marked enabled
            // before their fields are listed.
            sb.AppendLine(definitions[0].GpoPath + ": Aktiviert");
            // Every field of the group is printed, not only the changed ones: toggles as "1 (an)"
            // or "0 (aus)", choices as their label when the index is below the choice count,
            // everything else as invariant text, e.g. 10240 without grouping.
            foreach (var d in definitions)
            { var v = Current(d, m); var text = d.Kind switch { SettingKind.Toggle => v is true ? "1 (an)" : "0 (aus)", SettingKind.Choice => v is int ci && ci < d.Choices.Count ? d.Choices[ci] : Convert.ToString(v, CultureInfo.InvariantCulture), _ => Convert.ToString(v, CultureInfo.InvariantCulture) }; sb.AppendLine($"    {d.Label}: {text}"); }
        }
        // Reached only when every policy group matched its defaults.
        if (!any) { sb.AppendLine(); sb.AppendLine("Alle computerbezogenen Einstellungen stehen auf dem Standardwert; keine Richtlinie nötig."); }
        // The guide is returned as one string with a line break after each line.
        return sb.ToString();
    }

    /// <summary>Einstellungen, deren Wert sich gegenüber dem laufenden Agenten geändert hat und die erst nach einem Neustart gelten.</summary>
    public static IReadOnlyList<SettingDefinition> PendingRestart(MachineSettings running, MachineSettings current) =>
        All.Where(d => d.Effect == SettingEffect.Restart && !EqualityComparer<object?>.Default.Equals(Normalize(Current(d, running)), Normalize(Current(d, current)))).ToList();

    /// <summary>Registrierungsschlüssel der Richtlinien für das Admin-Kit.</summary>
    public const string AdminKitPolicyKey = @"Software\Policies\dorsaria\LorvaLin.Drive\AdminKit";

    /// <summary>Hinweis für gesperrte Einstellungen (<see cref="IsLocked"/>).</summary>
    public const string LockedText = "Von der Organisation festgelegt";
}
