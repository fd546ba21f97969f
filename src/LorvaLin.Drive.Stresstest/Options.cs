/*
 * Holds the test tool's command-line settings. Parse walks the arguments once, and each switch
 * sets one property. Switches that carry a value consume the following argument through the local
 * Next. After the loop, Parse applies one cross-rule: profile boese forces disruptions.
 * EffectiveDataRate and EffectiveTempo turn unset limits into defaults that depend on dry-run
 * mode. InteractiveLoginAllowed decides from the mode, the duration and whether a user is present
 * whether a browser sign-in may be offered.
 */
using System.Globalization;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Kommandozeilen-Optionen. Keine externe Abhängigkeit außer den Bordmitteln von .NET 10.</summary>
internal sealed class Options
{
    /// <summary>
    /// This is help text only and is not parsed. The defaults it names (300 MB per minute, 120
    /// operations per minute, 20000 files, factor 10, 30m, seed 4711) are also set below, so a
    /// change must be made in both places.
    /// </summary>
    public const string Usage = """
        LorvaLin.Drive.Stresstest – Belastung eines LorvaLin.Drive-Laufwerks mit unabhängiger Gegenprobe über Microsoft Graph

        Aufruf:
          LorvaLin.Drive.Stresstest.exe --laufwerk X: --ziel-url <URL der Bibliothek> [--dauer 30m] [--seed 4711]
              [--profil gemischt] [--word] [--stoerungen] [--parallel 4] [--zuordnungswechsel] [--bericht <Ordner>]
              [--arbeitsordner <Ordner>] [--warten-max 60m] [--datenrate 300] [--tempo 120] [--quelle-unc \\server\freigabe\…]
              [--ich-weiss-was-ich-tue]
          LorvaLin.Drive.Stresstest.exe --trocken <lokaler Ordner> [--dauer 5m] [--profil …]   (ohne LorvaLin, Gegenprobe gegen das Dateisystem)
          LorvaLin.Drive.Stresstest.exe --fortsetzen <Lauf-ID> --laufwerk X: --ziel-url <URL>  (nur Gegenprobe eines Laufs)
          LorvaLin.Drive.Stresstest.exe --wiederholen <Lauf-ID> …                               (gleiche Einstellungen, neuer Lauf)
          LorvaLin.Drive.Stresstest.exe --aufraeumen <Lauf-ID> --laufwerk X: --ziel-url <URL>   (löscht X:\_stress\<Lauf-ID>)
          LorvaLin.Drive.Stresstest.exe --zielinfo <URL der Website>                      (nur lesend: Bibliotheken, Spalten, Markierung)
          LorvaLin.Drive.Stresstest.exe --anmelden                                         (einmal im Browser anmelden, Cache füllen)
          LorvaLin.Drive.Stresstest.exe --abmelden                                         (Token-Cache des Werkzeugs löschen)

        Profile: klein | gross | office | gemischt | boese | massenkopie | abmeldung | notaus
        notaus (nur VM, erhöhte Rechte, Richtlinie „Not-Aus erlauben“): --gesperrt <Ordner> [--anzahl 20000]; erzeugt hängende Uploads,
        löst den Not-Aus über den Admin-Kanal aus und prüft die Quarantäne per SHA-256 gegen Manifest und Soll.
        massenkopie: kopiert --vielfaches (Standard 10) mal das Cache-Budget des Agenten (über die Pipe) bzw. --datenmenge <GB>;
        „Datenträger voll“ gilt dort als erwartete Antwort. Gemessen werden Bremse, gemeldeter freier Platz und abgelehnte Schreibvorgänge.
        --quelle-unc: Kopien „von außen“ kommen von dieser Freigabe (z. B. umgeleiteter Ordner Dokumente); das Werkzeug legt dort nur
        _ctd-stresstest-quelle\<Lauf-ID>\ an. Empfohlen für das Profil abmeldung auf Terminalservern mit Ordnerumleitung.
        Drosselung gegen ein Laufwerk (Standard): höchstens 300 MB je Minute insgesamt und 120 Vorgänge je Minute und Faden
        (--datenrate, --tempo; 0 = unbegrenzt). Sonst schreibt das Profil gemischt in Minuten mehr, als SharePoint in einer Stunde aufnimmt.
        Sicherheitssperre: läuft nur, wenn die Ziel-URL „CTD-Stresstest“ enthält UND im Stamm des Laufwerks „_STRESSTEST-ZIEL.txt“ liegt.
        Gearbeitet wird ausschließlich unter X:\_stress\<Lauf-ID>\.
        Anmeldung: zuerst still aus dem eigenen Token-Cache (%LOCALAPPDATA%\CosyTrack.Drive.Stresstest, DPAPI), sonst im Browser.
        Läufe über 1 Stunde und Läufe ohne angemeldeten Benutzer melden sich nie im Browser an: ohne gültigen Token Abbruch beim Start.
        Exit-Codes: 0 grün, 1 gelb, 3 rot, 2 Sicherheitssperre bzw. Aufruffehler, 4 keine gültige Anmeldung.
        """;

    public string? Drive { get; set; }
    public string? TargetUrl { get; set; }
    /// <summary>
    /// With the 30-minute default, InteractiveLoginAllowed returns true for a present user even
    /// without another mode, because 30 minutes is within the one-hour limit.
    /// </summary>
    public TimeSpan Duration { get; set; } = TimeSpan.FromMinutes(30);
    public int Seed { get; set; } = 4711;
    public Profile Profile { get; set; } = Profile.Gemischt;
    public bool Word { get; set; }
    public bool Disruptions { get; set; }
    /// <summary>
    /// Parse clamps --parallel to the range 1–32, so this default of 1 is also the lower bound.
    /// </summary>
    public int Parallel { get; set; } = 1;
    public bool MappingChanges { get; set; }
    public string? ReportDir { get; set; }
    public string? WorkDir { get; set; }
    /// <summary>
    /// These mode switches hold the run ID given after the switch. Parse stores it unchanged and
    /// does not check it against the other modes.
    /// </summary>
    public string? Repeat { get; set; }
    public string? Cleanup { get; set; }
    public string? Resume { get; set; }
    public string? SiteCheck { get; set; }
    public string? DryRunFolder { get; set; }
    public bool IKnowWhatIAmDoing { get; set; }
    public string? ClientId { get; set; }
    public string? TenantId { get; set; }
    /// <summary>
    /// --warten-max sets this value and uses the same suffix syntax as --dauer.
    /// </summary>
    public TimeSpan QueueWait { get; set; } = TimeSpan.FromMinutes(60);
    public bool NoVerify { get; set; }
    public string? SourceShare { get; set; }
    public string? LockedFolder { get; set; }

    /// <summary>Datei-Anzahl (--anzahl, Standard 20000).</summary>
    public int NotausCount { get; set; } = 20000;

    /// <summary>Vielfaches des Cache-Budgets, das die Massenkopie kopiert.</summary>
    public double MassCopyFactor { get; set; } = 10;

    /// <summary>Massenkopie-Menge in Gigabyte; ersetzt das Vielfache des Cache-Budgets.</summary>
    public double? MassCopyGB { get; set; }
    /// <summary>
    /// Login and any of SiteCheck, Cleanup or Resume permit a browser sign-in regardless of
    /// Duration.
    /// </summary>
    public bool Login { get; set; }
    public bool Logout { get; set; }

    /// <summary>Läufe über eine Stunde und Läufe ohne angemeldeten Benutzer dürfen sich nicht an der
    /// SharePoint-Webanmeldung beteiligen: einen fehlenden Token meldet das Werkzeug beim Start.</summary>
    public bool InteractiveLoginAllowed(bool userPresent)
        => userPresent && (Login || SiteCheck is not null || Cleanup is not null || Resume is not null
                           || Duration <= TimeSpan.FromHours(1));

    /// <summary>Datenrate in Megabyte je Minute (Standard 300); 0 = unbegrenzt.</summary>
    public double? DataRateMbMin { get; set; }

    /// <summary>Vorgänge je Faden und Minute (Standard 120); 0 = unbegrenzt.</summary>
    public int? OpsPerMinute { get; set; }

    /// <summary>
    /// An explicit --datenrate wins, and that includes 0. Otherwise a dry run gets 0 and a drive
    /// run gets 300. For example, --trocken alone gives 0, while --trocken --datenrate 50 gives 50.
    /// </summary>
    public double EffectiveDataRate => DataRateMbMin ?? (IsDryRun ? 0 : 300);

    /// <summary>
    /// This follows the same precedence as EffectiveDataRate: the --tempo value if given, else 0
    /// for a dry run, else 120.
    /// </summary>
    public int EffectiveTempo => OpsPerMinute ?? (IsDryRun ? 0 : 120);
    public bool Help { get; set; }

    /// <summary>
    /// Only --trocken sets DryRunFolder, so only that switch turns on dry-run mode and its
    /// unlimited defaults.
    /// </summary>
    public bool IsDryRun => DryRunFolder is not null;

    /// <summary>
    /// Switch names are matched case-insensitively, but values keep their case. A repeated switch
    /// overwrites the earlier value. Errors surface as ArgumentException for unknown switches or
    /// missing values, and as the FormatException or OverflowException thrown by int.Parse and
    /// double.Parse.
    /// </summary>
    public static Options Parse(IReadOnlyList<string> args)
    {
        var options = new Options();
        for (var i = 0; i < args.Count; i++)
        {
            // Next captures the loop variable i. Incrementing i here makes the for loop skip the
            // value, so the value is never read as a switch. When the switch is the last argument,
            // the message names that switch.
            string Next()
            {
                if (i + 1 >= args.Count) throw new ArgumentException($"Wert für {args[i]} fehlt.");
                return args[++i];
            }
            switch (args[i].ToLowerInvariant())
            {
                case "--laufwerk": options.Drive = NormalizeDrive(Next()); break;
                case "--ziel-url": options.TargetUrl = Next(); break;
                case "--dauer": options.Duration = ParseDuration(Next()); break;
                // Numbers are parsed with the invariant culture, so decimals need a point. For
                // example, --vielfaches 2.5 works, while 2,5 fails or is misread.
                case "--seed": options.Seed = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--profil": options.Profile = ParseProfile(Next()); break;
                case "--word": options.Word = true; break;
                case "--stoerungen": options.Disruptions = true; break;
                // Out-of-range values are clamped rather than rejected. For example, 0 or -3
                // becomes 1, and 100 becomes 32.
                case "--parallel": options.Parallel = Math.Clamp(int.Parse(Next(), CultureInfo.InvariantCulture), 1, 32); break;
                case "--zuordnungswechsel": options.MappingChanges = true; break;
                case "--bericht": options.ReportDir = Next(); break;
                case "--arbeitsordner": options.WorkDir = Next(); break;
                case "--wiederholen": options.Repeat = Next(); break;
                case "--aufraeumen": options.Cleanup = Next(); break;
                case "--fortsetzen": options.Resume = Next(); break;
                case "--zielinfo": options.SiteCheck = Next(); break;
                case "--trocken": options.DryRunFolder = Next(); break;
                case "--ich-weiss-was-ich-tue": options.IKnowWhatIAmDoing = true; break;
                case "--client-id": options.ClientId = Next(); break;
                case "--tenant-id": options.TenantId = Next(); break;
                case "--warten-max": options.QueueWait = ParseDuration(Next()); break;
                case "--ohne-gegenprobe": options.NoVerify = true; break;
                case "--quelle-unc": options.SourceShare = Next(); break;
                case "--gesperrt": options.LockedFolder = Next(); break;
                case "--anzahl": options.NotausCount = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--vielfaches": options.MassCopyFactor = double.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--datenmenge": options.MassCopyGB = double.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--anmelden": options.Login = true; break;
                case "--abmelden": options.Logout = true; break;
                case "--datenrate": options.DataRateMbMin = double.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--tempo": options.OpsPerMinute = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                // This switch takes no value, so the argument after it is parsed as a switch of
                // its own.
                case "--stoerungen-aufraeumen": break; // wertet StressProgram.MainAsync vor allen anderen Modi aus
                // Help only sets a flag, and the loop continues. Unknown switches after it still
                // throw.
                case "--hilfe": case "--help": case "-h": case "/?": options.Help = true; break;
                default: throw new ArgumentException($"Unbekannter Parameter: {args[i]}");
            }
        }
        // This runs after the loop, so the order of --profil and --stoerungen does not matter.
        // Boese always ends up with disruptions, which adds TwoWriters in Profiles.Weights.
        if (options.Profile == Profile.Boese) options.Disruptions = true;
        return options;
    }

    /// <summary>
    /// Accepts a drive letter with or without a colon or trailing backslash. For example, " x:\ "
    /// becomes "x:" after trimming, and then "X:". A bare "d" becomes "D:". "C:\Daten" stays six
    /// characters long and is rejected.
    /// </summary>
    public static string NormalizeDrive(string value)
    {
        var trimmed = value.Trim().TrimEnd('\\');
        if (trimmed.Length == 1) trimmed += ":";
        if (trimmed.Length != 2 || !char.IsLetter(trimmed[0]) || trimmed[1] != ':')
            throw new ArgumentException($"Ungültiges Laufwerk: {value} (erwartet z. B. X:)");
        var letter = char.ToUpperInvariant(trimmed[0]);
        return $"{letter}:";
    }

    /// <summary>
    /// The last character is the unit, and the rest is an invariant-culture number, so fractions
    /// are allowed. For example, "1.5h" gives 90 minutes, and "90S" is lowercased to 90 seconds.
    /// Both 'd' and 't' mean days.
    /// </summary>
    public static TimeSpan ParseDuration(string value)
    {
        var text = value.Trim().ToLowerInvariant();
        // A single character cannot hold both a number and a unit, so it is rejected here before
        // slicing.
        if (text.Length < 2) throw new ArgumentException($"Ungültige Dauer: {value}");
        var unit = text[^1];
        var number = double.Parse(text[..^1], CultureInfo.InvariantCulture);
        return unit switch
        {
            's' => TimeSpan.FromSeconds(number),
            'm' => TimeSpan.FromMinutes(number),
            'h' => TimeSpan.FromHours(number),
            'd' or 't' => TimeSpan.FromDays(number),
            _ => throw new ArgumentException($"Ungültige Dauer: {value} (erlaubt: 90s, 30m, 8h, 7d)"),
        };
    }

    /// <summary>
    /// Accepts both the umlaut and the ASCII spellings, such as "groß" and "gross" or "böse" and
    /// "boese", after trimming and lowercasing.
    /// </summary>
    public static Profile ParseProfile(string value) => value.Trim().ToLowerInvariant() switch
    {
        "klein" => Profile.Klein,
        "gross" or "groß" => Profile.Gross,
        "office" => Profile.Office,
        "gemischt" => Profile.Gemischt,
        "boese" or "böse" => Profile.Boese,
        "massenkopie" => Profile.Massenkopie,
        "abmeldung" => Profile.Abmeldung,
        "notaus" => Profile.Notaus,
        _ => throw new ArgumentException($"Unbekanntes Profil: {value}"),
    };
}
