/*
 * Fixed sample data for documentation screenshots: a license in each state, a list of drives,
 * notices and one complete agent status. Every timestamp is derived from the single instant NowUtc
 * through Ago, so repeated runs produce the same output. Status assembles the base AgentStatus
 * from Drives, Notices and a license, which defaults to Trial. ExpressStatus derives from Status
 * and swaps in a drive list that matches Express.EditionDrives. The license variants all call
 * License, and Express and TrialExpiredWithOffer extend their result with with-expressions. The
 * members are expression-bodied, so each access builds fresh objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.Screenshots;

/// <summary>Deterministische Musterdaten für die dokumentierten Momentaufnahmen. Kein echter Kunde, keine echten IDs: Firma „Musterfirma GmbH“, Beispiel-Geschäftsprozesse (Angebote, Halle 3, Mehrverbrauch), Beispiel-TeamNamen, Beispiel-Dateinamen.</summary>
internal static class DemoData
{
    /// <summary>Festes Erstellungsdatum der Aufnahmen; sämtliche relativen Zeitangaben beziehen sich abwärts darauf.</summary>
    public static readonly DateTime NowUtc = new(2026, 10, 26, 9, 15, 0, DateTimeKind.Utc);

    /// <summary>
    /// Moves back from NowUtc by the given minutes. Fractions are allowed: Ago(0.2) is 12 seconds
    /// earlier and Ago(0.05) is 3 seconds earlier. A negative argument would give a time after
    /// NowUtc.
    /// </summary>
    public static DateTime Ago(double minutes) => NowUtc.AddMinutes(-minutes);

    /// <summary>
    /// Shared identity values. Company becomes the Customer of Valid and Express, and Status copies
    /// Upn, ClientId, TenantId and Version into the AgentStatus.
    /// </summary>
    public const string Company = "Musterfirma GmbH";
    public const string User = "Erika Muster";
    public const string Upn = "erika.muster@musterfirma.de";
    public const string WindowsAccount = @"MUSTERFIRMA\emuster";
    public const string TenantId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee";
    /// <summary>
    /// Status parses ClientId with new Guid(ClientId) for one OperationDto, so this constant must
    /// stay a well-formed GUID string or building the status throws.
    /// </summary>
    public const string ClientId = "11111111-2222-3333-4444-555555555555";
    public const string Site = "https://musterfirma.sharepoint.com";
    public const string Version = "60.0.0.0";
    public const string PurchaseModel = "Kauf mit Wartung";
    public const string ReadOnlyText = "Lizenz abgelaufen – Dateien können gelesen, aber nicht geändert werden. Bitte wenden Sie sich an Ihre IT.";
    /// <summary>
    /// Each reason text is used twice: once in Express.EditionDrives and once in ExpressStatus,
    /// where it is prefixed with "Nur lesend: ". AutomaticNotMountedReason appears only in the
    /// edition list, because ExpressStatus has no W drive.
    /// </summary>
    private const string CountReason = "In Express sind höchstens 3 Laufwerke möglich; dieses bleibt nur lesbar. Welche, legen Sie in der Konfigurations-App auf der Seite „Lizenz“ fest.";
    private const string AutomaticReason = "In Express sind automatisch ermittelte Laufwerke nur lesbar; neue Teams, Websites und Listeneinträge kommen nicht hinzu.";
    private const string AutomaticNotMountedReason = "In Express werden automatisch ermittelte Laufwerke (Teams-Automatik, OneDrive-Automatik, Website-Suche, SharePoint-Listen) nicht eingebunden.";

    /// <summary>
    /// Builds a mounted library drive from path parts. Url and WebUrl both take the form
    /// Site/sites/{site}/{library}, but only WebUrl escapes the library name, so "Freigegebene
    /// Dokumente" turns into "Freigegebene%20Dokumente" there and keeps its space in Url. An
    /// explicit message always wins. Otherwise pending 2 yields "2 Änderung(en) werden hochgeladen"
    /// and pending 0 yields "Synchron". The error flag sets IsMounted false and IsError true,
    /// independently of state.
    /// </summary>
    public static DriveStatusDto Library(string letter, string name, string site, string library, int items, int pending = 0, string state = "Eingebunden", bool error = false, string? message = null) => new()
    {
        Letter = letter, DisplayName = name, Url = $"{Site}/sites/{site}/{library}",
        WebUrl = $"{Site}/sites/{site}/{Uri.EscapeDataString(library)}",
        State = state,
        Message = message ?? (pending > 0 ? $"{pending} Änderung(en) werden hochgeladen" : "Synchron"),
        IsMounted = !error, IsError = error, VersioningEnabled = true,
        LastSyncUtc = Ago(1), ItemCount = items, Source = "Richtlinie", Kind = "Zuordnung", AccessMode = "LesenSchreiben",
        PendingUploads = pending
    };

    /// <summary>
    /// Six drives in the order S, P, T, W, L, O. pendingSales reaches only the S drive. ItemCount
    /// is set only for S, P and O. The T drive's filtered team entry has a null folder argument,
    /// and its name is absent from Folders. ExpressStatus picks T out of this list with Single, so
    /// exactly one drive here may have the letter "T".
    /// </summary>
    public static IReadOnlyList<DriveStatusDto> Drives(int pendingSales = 2) => new[]
    {
        Library("S", "Vertrieb", "Vertrieb", "Freigegebene Dokumente", 4_812, pendingSales),
        Library("P", "Projekte", "Projekte", "Projektablage", 12_406),
        new DriveStatusDto
        {
            Letter = "T", DisplayName = "Meine Teams", Url = "Teams-Automatik",
            State = "Eingebunden", Message = "4 Teams, 2 private Kanäle", IsMounted = true,
            Kind = "Teams-Automatik", AccessMode = "LesenSchreiben", Source = "Richtlinie", LastSyncUtc = Ago(3),
            Folders = new[] { "Vertrieb Nord", "Projekt Neubau Halle 3", "Einkauf", "Geschäftsleitung (archiviert)" },
            Teams = new[]
            {
                new TeamEntryDto("Vertrieb Nord", "Team", "Angezeigt", "Vertrieb Nord", "", "a1", false),
                new TeamEntryDto("Angebote", "Privater Kanal", "Angezeigt", "Angebote", "", "a1", true),
                new TeamEntryDto("Projekt Neubau Halle 3", "Team", "Angezeigt", "Projekt Neubau Halle 3", "", "a2", false),
                new TeamEntryDto("Bauleitung", "Freigegebener Kanal", "Angezeigt", "Bauleitung", "", "a2", true),
                new TeamEntryDto("Einkauf", "Team", "Angezeigt", "Einkauf", "", "a3", false),
                new TeamEntryDto("Geschäftsleitung", "Archiviertes Team", "Angezeigt (schreibgeschützt)", "Geschäftsleitung (archiviert)", "Archiviertes Team: schreibgeschützt", "a4", false),
                new TeamEntryDto("Betriebsfest 2025", "Team", "Gefiltert", null, "Filter „Nur Teams mit Mitgliedschaft seit …“", "a5", false)
            }
        },
        new DriveStatusDto
        {
            Letter = "W", DisplayName = "Websites", Url = "Website-Suche",
            State = "Eingebunden", Message = "6 Websites", IsMounted = true,
            Kind = "Website-Suche", AccessMode = "NurLesen", Source = "Richtlinie", LastSyncUtc = Ago(5),
            Folders = new[] { "Intranet", "Qualitätsmanagement", "Personal", "Vertrieb", "Projekte", "Einkauf" }
        },
        new DriveStatusDto
        {
            Letter = "L", DisplayName = "Kundenakten", Url = "SharePoint-Liste",
            State = "Eingebunden", Message = "128 Einträge", IsMounted = true,
            Kind = "SharePoint-Liste", AccessMode = "LesenSchreiben", Source = "Richtlinie", LastSyncUtc = Ago(2),
            Folders = new[] { "10023 Beispielbau AG", "10024 Muster Logistik KG", "10031 Erika Muster" }
        },
        new DriveStatusDto
        {
            Letter = "O", DisplayName = "OneDrive – Erika Muster", Url = "/me/drive",
            State = "Eingebunden", Message = "Synchron", IsMounted = true,
            Kind = "OneDrive", AccessMode = "LesenSchreiben", Source = "Benutzer", LastSyncUtc = Ago(1), ItemCount = 912
        }
    };

    /// <summary>
    /// Builds every license variant. Source and LicenseId depend only on customer. With a null
    /// customer the source is "automatisch" and there is no LicenseId. With any customer the source
    /// is "Gruppenrichtlinie" and a fixed LicenseId is set. newDrives and newChanges default to
    /// true.
    /// </summary>
    public static LicenseDto License(string status, string statusText, string message, int? daysLeft = null, DateTime? expires = null, DateTime? graceEnds = null, bool newDrives = true, bool newChanges = true, string? notice = null, string? customer = null, int? seats = null, string? model = null) => new()
    {
        Status = status, StatusText = statusText, Message = message, DaysLeft = daysLeft,
        ExpiresUtc = expires, GraceEndsUtc = graceEnds, NewDrivesAllowed = newDrives, NewChangesAllowed = newChanges,
        Notice = notice, Customer = customer, Seats = seats, Model = model,
        Source = customer == null ? "automatisch" : "Gruppenrichtlinie", LicenseId = customer == null ? null : "12345678-1234-1234-1234-123456789abc"
    };

    /// <summary>
    /// The default license when Status receives null. DaysLeft and the dates inside the message are
    /// separate literals, so changing one does not update the other.
    /// </summary>
    public static LicenseDto Trial => License("Trial", "Testzeitraum", "Testzeitraum: noch 23 Tage (bis einschließlich 17.11.2026). Danach folgen 7 Tage Schonfrist; vorhandene Daten bleiben immer lesbar.", 23, new DateTime(2026, 11, 17, 23, 0, 0, DateTimeKind.Utc));
    /// <summary>
    /// Same shape as Trial, with 5 days left and an earlier end, for the "trial ending soon"
    /// screenshot.
    /// </summary>
    public static LicenseDto TrialEnding => License("Trial", "Testzeitraum", "Testzeitraum: noch 5 Tage (bis einschließlich 30.10.2026). Danach folgen 7 Tage Schonfrist; vorhandene Daten bleiben immer lesbar.", 5, new DateTime(2026, 10, 30, 23, 0, 0, DateTimeKind.Utc));
    /// <summary>
    /// Has a customer, so the source is group policy. There is no DaysLeft or expiry, and the seats
    /// come to 45.
    /// </summary>
    public static LicenseDto Valid => License("Valid", "gültig", "Die Lizenz ist gültig.", customer: Company, seats: 45, model: PurchaseModel);
    /// <summary>
    /// A negative DaysLeft (-4) marks the grace period. Both the expiry time and the grace end are
    /// set, and with no customer the source stays automatic.
    /// </summary>
    public static LicenseDto Grace => License("TrialGrace", "Testzeitraum abgelaufen, Schonfrist", "Der Testzeitraum ist am 22.10.2026 abgelaufen. Schonfrist: noch 3 Tage (bis einschließlich 29.10.2026) mit vollem Funktionsumfang. Danach können Dateien ohne Lizenz nur noch gelesen werden; ungesendete Änderungen werden immer hochgeladen.", -4,
        new DateTime(2026, 10, 22, 22, 0, 0, DateTimeKind.Utc), new DateTime(2026, 10, 29, 23, 0, 0, DateTimeKind.Utc), model: "Testzeitraum");
    /// <summary>
    /// The only variant that turns off both newDrives and newChanges. It also carries a notice, and
    /// DaysLeft is -14.
    /// </summary>
    public static LicenseDto TrialExpired => License("TrialExpired", "Testzeitraum abgelaufen", "Lizenz abgelaufen – Dateien können gelesen, aber nicht geändert werden. Bitte wenden Sie sich an Ihre IT. Der Testzeitraum ist am 12.10.2026 abgelaufen, die Schonfrist am 19.10.2026. Bereits gespeicherte, ungesendete Änderungen werden weiter hochgeladen.", -14,
        new DateTime(2026, 10, 12, 22, 0, 0, DateTimeKind.Utc), new DateTime(2026, 10, 19, 22, 0, 0, DateTimeKind.Utc),
        newDrives: false, newChanges: false,
        notice: "Lizenz abgelaufen – Dateien können gelesen, aber nicht geändert werden. Bitte wenden Sie sich an Ihre IT. Der Testzeitraum von LorvaLin.Drive und die Schonfrist sind abgelaufen. Bereits gespeicherte, ungesendete Änderungen werden weiter hochgeladen; neue Laufwerke werden nicht eingebunden.");

    /// <summary>
    /// Starts from a valid license with DaysLeft 300 and a customer, then overrides the edition
    /// fields with a with-expression. EditionSummary reads "3 von 3" because exactly three
    /// EditionDrives entries (S, P, O) have true as their fourth argument. The O key holds the
    /// upper-cased form of the OneDrive URL that ExpressStatus sets. W is the only entry with the
    /// state "NichtEingebunden".
    /// </summary>
    public static LicenseDto Express => License("Valid", "gültig", "Die Lizenz ist gültig.", 300, new DateTime(2027, 8, 22, 22, 0, 0, DateTimeKind.Utc), customer: Company, model: "Kauf mit Wartung, Express") with
    {
        Features = Array.Empty<string>(),
        LimitedEdition = "Express",
        EditionLimits = "höchstens 3 selbst angelegte Laufwerke (lesend oder schreibend); nur fest per URL zugewiesene Bibliotheken (auch das eigene OneDrive als URL); Teams-Automatik, OneDrive-Automatik, Website-Suche, SharePoint-Listen und Laufwerke aus Gruppenrichtlinie, Intune oder Installation werden nicht eingebunden; auf Mehrbenutzer-Hosts (Terminalserver, Windows Enterprise für mehrere Sitzungen) nur lesend. Was schon einmal eingebunden war, bleibt lesbar; ungesendete Änderungen werden immer hochgeladen.",
        EditionSummary = "3 von 3 Laufwerken belegt",
        SupportNote = "Express: kein Herstellersupport, Dokumentation unter https://www.hersteller.example/drive/",
        UpgradeUrl = "https://www.hersteller.example/drive/",
        RequestUrl = "https://www.hersteller.example/drive-express/",
        EditionDrives = new[]
        {
            new EditionDriveDto("S", "Vertrieb", @"ZUORDNUNG|S|HTTPS://MUSTERFIRMA.SHAREPOINT.COM/SITES/VERTRIEB/FREIGEGEBENE%20DOKUMENTE", true, true, "beschreibbar", null),
            new EditionDriveDto("P", "Projekte", @"ZUORDNUNG|P|HTTPS://MUSTERFIRMA.SHAREPOINT.COM/SITES/PROJEKTE/PROJEKTABLAGE", true, true, "beschreibbar", null),
            new EditionDriveDto("O", "OneDrive – Erika Muster", @"ZUORDNUNG|O|HTTPS://MUSTERFIRMA-MY.SHAREPOINT.COM/PERSONAL/ERIKA_MUSTER_MUSTERFIRMA_DE/DOCUMENTS", true, true, "beschreibbar", null),
            new EditionDriveDto("Q", "Qualität", @"ZUORDNUNG|Q|HTTPS://MUSTERFIRMA.SHAREPOINT.COM/SITES/QUALITAET/DOKUMENTE", false, true, "nur lesend", CountReason),
            new EditionDriveDto("T", "Meine Teams", @"TEAMS|T", false, false, "nur lesend", AutomaticReason),
            new EditionDriveDto("W", "Websites", @"WEBSITES|W", false, false, "NichtEingebunden", AutomaticNotMountedReason),
        }
    };

    /// <summary>
    /// Reuses all of Status, including Activity, Performance, Notices and Backups, unchanged. Only
    /// the drive list and the pending-upload fields are replaced.
    /// </summary>
    public static AgentStatus ExpressStatus()
    {
        // Running and Synchronized with the message "Synchron", so the status does not show the
        // default Loading state or the upload message.
        var status = Status(Express, AgentState.Running, OverallState.Synchronized, "Synchron");
        // Library with empty site and library parts would yield URLs ending in "/sites//", so the
        // with-expression replaces both with the personal drive URL. Library's defaults give
        // Message "Synchron" and Source "Richtlinie", which is then overwritten with "Benutzer".
        var onedrive = Library("O", "OneDrive – Erika Muster", "", "", 912) with
        {
            Url = "https://musterfirma-my.sharepoint.com/personal/erika_muster_musterfirma_de/Documents",
            WebUrl = "https://musterfirma-my.sharepoint.com/personal/erika_muster_musterfirma_de/Documents",
            Source = "Benutzer"
        };
        // Five drives. S, P and O keep Library's default LesenSchreiben access. Q and T are
        // switched to NurLesen and get an EditionNote that gives the read-only reason. T takes its
        // Teams and Folders from Drives(2).
        var drives = new List<DriveStatusDto>
        {
            Library("S", "Vertrieb", "Vertrieb", "Freigegebene Dokumente", 4_812) with { Source = "Benutzer" },
            Library("P", "Projekte", "Projekte", "Projektablage", 12_406) with { Source = "Benutzer" },
            onedrive,
            Library("Q", "Qualität", "Qualitaet", "Dokumente", 1_208) with { Source = "Benutzer", AccessMode = "NurLesen", EditionNote = "Nur lesend: " + CountReason },
            Drives(2).Single(d => d.Letter == "T") with { Source = "Benutzer", AccessMode = "NurLesen", EditionNote = "Nur lesend: " + AutomaticReason },
        };
        // Clears every pending-upload field together, so the counts, bytes, list and oldest time
        // agree at zero.
        return status with { Drives = drives, PendingUploadCount = 0, PendingBytes = 0, Uploads = Array.Empty<PendingUploadDto>(), OldestPendingUtc = null };
    }

    /// <summary>
    /// Copies TrialExpired, including its disabled flags and notice, and adds only the offer text
    /// and the same RequestUrl that Express uses.
    /// </summary>
    public static LicenseDto TrialExpiredWithOffer => TrialExpired with
    {
        OfferText = "Testzeitraum beendet. Mit der kostenlosen Express-Lizenz arbeiten Sie mit bis zu 3 Laufwerken weiter. Express-Lizenz anfordern …",
        RequestUrl = "https://www.hersteller.example/drive-express/"
    };

    /// <summary>
    /// Five notices with ids falling from 6 to 2 while their age rises from 4 to 120 minutes, so
    /// the list runs newest first. Only the notices about a specific file pass that path as the
    /// last argument.
    /// </summary>
    public static IReadOnlyList<NoticeDto> Notices => new[]
    {
        new NoticeDto(6, Ago(4), "UploadProblem", "LorvaLin.Drive – Datei schreibgeschützt", @"S:\Angebote\Angebot_2026-117.docx: Eine neuere, noch nicht hochgeladene Fassung liegt auf RDS-02. Die Datei ist hier schreibgeschützt.", @"S:\Angebote\Angebot_2026-117.docx"),
        new NoticeDto(5, Ago(18), "Conflict", "LorvaLin.Drive – Konflikt", @"P:\Halle 3\Projektplan Halle 3.xlsx wurde gleichzeitig in SharePoint geändert. Ihre Fassung liegt als „Projektplan Halle 3 (Konflikt Erika Muster).xlsx“ daneben.", @"P:\Halle 3\Projektplan Halle 3.xlsx"),
        new NoticeDto(4, Ago(42), "Info", "LorvaLin.Drive – Kopieren gebremst", "Kopieren wird gebremst, Upload läuft (8,4 von 10,0 GB)."),
        new NoticeDto(3, Ago(65), "FileDatabase", "LorvaLin.Drive – Access-Datenbank", @"S:\Auswertungen\Umsatz.accdb ist eine Access-Datenbank. Dateibasierte Datenbanken vertragen keine Synchronisation über SharePoint; bitte nicht gleichzeitig mit anderen Benutzern bearbeiten.", @"S:\Auswertungen\Umsatz.accdb"),
        new NoticeDto(2, Ago(120), "Info", "LorvaLin.Drive", "3 Dateien aus der letzten Sitzung werden hochgeladen.")
    };

    /// <summary>
    /// Defaults: a null license becomes Trial, the overall state is Loading and the message is "3
    /// Änderungen werden hochgeladen".
    /// </summary>
    public static AgentStatus Status(LicenseDto? license = null, AgentState state = AgentState.Running, OverallState overall = OverallState.Loading, string? message = null)
    {
        // Called with the default pendingSales of 2, so the S drive's message is computed by
        // Library.
        var drives = Drives();
        // The figures are kept consistent with each other. PendingUploadCount 3 matches the three
        // Uploads and three Backlog entries. PendingBytes 18_400_000 equals 4_200_000 + 1_100_000
        // + 13_100_000. OldestPendingUtc Ago(2) matches OldestBacklogSec 120. CacheBudgetBytes
        // 68_719_476_736 is 2^36, that is 64 GiB. HistoryDown computes 2.5 + 2.5·sin(i/6) + (i %
        // 7)·0.3, giving 2.5 at i = 0 and about 5.59 at i = 9. HistoryUp stays between 1.0 and
        // 2.4. Both curves are computed rather than random, so they are the same on every run.
        return new AgentStatus
        {
            Version = Version, State = state, Overall = overall,
            Message = message ?? "3 Änderungen werden hochgeladen",
            Upn = Upn, ClientId = ClientId, TenantId = TenantId, ProcessId = 7344,
            StartedUtc = Ago(95), Drives = drives,
            ReadCacheBytes = 1_934_000_000, PendingUploadCount = 3, PendingBytes = 18_400_000, OldestPendingUtc = Ago(2),
            ActiveTransfers = 1, CacheBudgetBytes = 68_719_476_736, UnsentBytes = 18_400_000,
            LogDatabase = @"C:\ProgramData\LorvaLin.Drive\Users\S-1-5-21-1004\log.db",
            BackupDirectory = @"C:\ProgramData\LorvaLin.Drive\Users\S-1-5-21-1004\Sicherung",
            License = license ?? Trial,
            Notices = Notices,
            Uploads = new[]
            {
                new PendingUploadDto(@"S:\Angebote\Angebot_2026-118.docx", "Neue Version hochladen", "Wird übertragen", Ago(1)),
                new PendingUploadDto(@"S:\Preise\Preisliste 2027.xlsx", "Neu hochladen", "Ruhezeit", Ago(0.2)),
                new PendingUploadDto(@"P:\Halle 3\Fotos\Baustelle_0412.jpg", "Neu hochladen", "Wartet", Ago(2))
            },
            Backups = new[] { new BackupDto(Ago(18), @"P:\Halle 3\Projektplan Halle 3.xlsx", @"…\Sicherung\2026-10-26\Projektplan Halle 3.xlsx", "Konflikt") },
            Settings = new[]
            {
                new SettingDto("Verbindung", "Tenant-ID", TenantId, "Richtlinie"),
                new SettingDto("Verbindung", "Anmeldemethode", "Automatisch", "Standard"),
                new SettingDto("Speicher", "Cache-Stammverzeichnis", @"D:\LorvaLinCache", "Richtlinie"),
                new SettingDto("Speicher", "Cache-Kontingent pro Benutzer", "4096 MB", "Richtlinie"),
                new SettingDto("Schreiben", "Ruhezeit vor dem Hochladen", "3 s", "Standard"),
                new SettingDto("Terminalserver", "Ablage ungesendeter Inhalte", "Profil mit Überlauf auf den Host", "Standard")
            },
            Activity = new ActivityDto
            {
                Transfers = new[] { new TransferDto(@"S:\Angebote\Angebot_2026-118.docx", "S:", "Upload", 4_200_000, 2_900_000, 1_800_000, Ago(0.05)) },
                Recent = new[]
                {
                    new OperationDto(Ago(0.5), @"P:\Halle 3\Protokoll Baubesprechung.docx", "Hochladen", "OK", "3.0", 820, new Guid(ClientId)),
                    new OperationDto(Ago(1.2), @"S:\Preise\Preisliste 2026.xlsx", "Öffnen (Download)", "OK", null, 410, null),
                    new OperationDto(Ago(3), @"T:\Vertrieb Nord\Angebote\Kalkulation Muster Logistik.xlsx", "Hochladen", "OK", "12.0", 1_250),
                    new OperationDto(Ago(7), @"P:\Halle 3\Projektplan Halle 3.xlsx", "Hochladen", "Konflikt, Fassung gesichert", null, 990, null, true),
                    new OperationDto(Ago(9), @"O:\Notizen\Ideen Messe.docx", "Hochladen", "OK", "1.0", 300)
                },
                UploadedBytes5Min = 46_000_000, DownloadedBytes5Min = 120_000_000, UploadedFiles5Min = 7, DownloadedFiles5Min = 23,
                Backlog = new[]
                {
                    new BacklogDto(@"S:\Angebote\Angebot_2026-118.docx", "S:", "Neue Version hochladen", 4_200_000, "Wird übertragen", 0, Ago(1)),
                    new BacklogDto(@"S:\Preise\Preisliste 2027.xlsx", "S:", "Neu hochladen", 1_100_000, "Ruhezeit (3 s nach dem letzten Schreiben)", 0, Ago(0.2)),
                    new BacklogDto(@"P:\Halle 3\Fotos\Baustelle_0412.jpg", "P:", "Neu hochladen", 13_100_000, "Wartet auf einen freien Übertragungsplatz", 0, Ago(2))
                }
            },
            Performance = new PerformanceDto
            {
                DownMBps = 6.2, UpMBps = 1.8, DownMBps60 = 4.9, UpMBps60 = 2.1,
                AvgOpenWaitMs = 140, AvgGraphLatencyMs = 85, BacklogItems = 3, BacklogMB = 18, OldestBacklogSec = 120,
                ReadCacheHitRatio = 87, CounterState = "aktiv", InstancePrefix = "S3",
                HistoryDown = Enumerable.Range(0, 60).Select(i => 2.5 + 2.5 * Math.Sin(i / 6.0) + i % 7 * 0.3).ToList(),
                HistoryUp = Enumerable.Range(0, 60).Select(i => 1.0 + Math.Abs(Math.Cos(i / 9.0)) * 1.4).ToList(),
                Drives = new[]
                {
                    new DrivePerformanceDto("S:", 1.2, 1.9, 120, 2, 5, 60, 91),
                    new DrivePerformanceDto("P:", 3.4, 0.2, 160, 1, 13, 120, 84),
                    new DrivePerformanceDto("T:", 0.3, 0, 95, 0, 0, 0, 88)
                },
                AvgLockWaitMs = 0.4, AvgSqliteCommitMs = 2.1, SlowLogThresholdMs = 2000,
                SlowOperationsLastHour = 1,
                SlowOperations = new[] { new SlowOperationDto(Ago(22), "Öffnen (Download)", "P:", 2640, 48_000_000, "Download 2 410 ms, Prüfsumme 180 ms", Guid.Empty) }
            }
        };
    }
}
