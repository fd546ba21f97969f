using System.Text;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>
/// Auswertung der Lizenznutzung über den Zeitraum: wie viele verschiedene
/// Benutzer haben sich in der gewählten Anzahl Tage angemeldet, und wie groß
/// ist die lizenzierte Zahl der Sitze (Named User).
///
/// Einordnung: Orientierungswert. Hinweis, keine Sperre, keine
/// Rechtsberatung.
///
/// Gezählt wird ausschließlich die `clientAppId` von LorvaLin.Drive. Die der
/// Admin-Kit-App zählt nicht.
/// </summary>
public sealed class LicenseUsageRunner
{
    private LicenseUsageStore _store;
    private LicenseUsageSettings _settings;
    private readonly Func<DateTimeOffset> _clock;

    public LicenseUsageRunner(LicenseUsageStore store, LicenseUsageSettings settings, Func<DateTimeOffset>? clock = null)
    {
        _store = store;
        _settings = settings;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public LicenseUsageStore Store => _store;

    /// <summary>
    /// Vorabprüfung ohne Graph-Zugriff: steht hier ein Grund, läuft nichts.
    /// Andernfalls null.
    /// </summary>
    public (LicenseUsageErrorKind Kind, string Title)? Check(LicenseUsageRequest r)
    {
        if (!_settings.Enabled)
        {
            return (LicenseUsageErrorKind.Disabled, "Durch Richtlinie deaktiviert.");
        }

        // Unbeaufsichtigt genügt ein auf diesem Computer bestätigter Hinweis;
        // interaktiv muss das ausführende Konto ihn selbst bestätigt haben.
        if (r.Unattended ? !_store.AnyConfirmedNotice() : !_store.HasConfirmedNotice(r.Account))
        {
            return (LicenseUsageErrorKind.NoticeNotConfirmed, r.Unattended
                ? "Der Hinweis zur Mitbestimmung wurde auf diesem Computer noch nie bestätigt. Bitte das Werkzeug einmal interaktiv öffnen und den Hinweis bestätigen."
                : "Bitte zuerst den Hinweis zur Mitbestimmung lesen und bestätigen.");
        }

        // Unbekannt oder keine GUID: Konfigurationsgrund.
        if (!LicenseUsageSettings.IsGuid(r.DriveAppId))
        {
            return (LicenseUsageErrorKind.Configuration, "Die Client-ID von LorvaLin.Drive ist unbekannt oder keine GUID (Richtlinie „App-Registrierung“ oder manuelle Eingabe).");
        }

        // Spanne vor jedem Netzwerkzugriff: Der Zeitraum ist eine Eingabe.
        // Spanne: Tag 1 bis Tag 365.
        if (r.Days < 1 || r.Days > LicenseUsageSettings.MaxDays)
        {
            return (LicenseUsageErrorKind.Configuration, $"Zeitraum: {LicenseUsageSettings.MinDays} bis {LicenseUsageSettings.MaxDays} Tage.");
        }

        return null;
    }


    /// <summary>
    /// Führt die Auswertung aus, speichert den Lauf, schreibt die Niederschrift.
    /// Das Ergebnis enthält keine Namen.
    /// </summary>
    public async Task<LicenseUsageRun> RunAsync(IUsageSource source, LicenseUsageRequest r, string mode, IProgress<UsageProgress>? progress, CancellationToken ct)
    {
        // Geprüft vor jedem Graph-Zugriff.
        var blocked = Check(r);
        if (blocked is not null)
        {
            return new LicenseUsageRun(null, blocked.Value.Kind, blocked.Value.Title, null);
        }

        var now = _clock();
        var from = now.AddDays(-r.Days);

        // Vor dem Lesen die Speicherfrist anwenden.
        _store.ApplyRetention(_settings.RetentionMonths, now);

        UsageRead read;
        try
        {
            read = await source.ReadUsersAsync(r.DriveAppId, from, progress, ct).ConfigureAwait(false);
        }
        catch (LicenseUsageException ex) when (ex.Kind == LicenseUsageErrorKind.NoPremiumLicense)
        {
            // Ohne P1/P2 wenigstens die Zuweisungen nennen.
            AssignmentInfo? fallback = null;
            try
            {
                fallback = await source.ReadAssignmentsAsync(r.DriveAppId, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is LicenseUsageException or System.Net.Http.HttpRequestException or System.Text.Json.JsonException)
            {
                // Kein Hinweis statt einer Ausnahme: Der Grund steht in `ex`.
            }

            _store.Log(r.Account, "Lauf", "Keine Entra-ID-P1/P2-Lizenz im Tenant; Zählung nicht möglich.", now);
            return new LicenseUsageRun(null, ex.Kind, ex.Message + " " + LicenseUsageMessages.Fallback(fallback), fallback);
        }
        catch (LicenseUsageException ex)
        {
            _store.Log(r.Account, "Lauf", $"Fehler: {ex.Kind}", now);
            return new LicenseUsageRun(null, ex.Kind, ex.Message, null);
        }

        _store.RecordRun(read, now, source.Name, now);
        var result = Evaluate(r, source.Name, mode, now, read.Records);
        _store.Log(r.Account, "Lauf", $"{mode}, {source.Name}: mindestens {result.MinimumUsers} in {r.Days} Tagen, Abdeckung {(result.Coverage.Complete(result.FromUtc) ? "vollständig" : "unvollständig")}.", now);
        return new LicenseUsageRun(result, null, null, null);
    }

    /// <summary>
    /// Zählt aus dem Speicher die Benutzer seit Beginn des Zeitraums.
    /// </summary>
    public LicenseUsageResult Evaluate(LicenseUsageRequest r, string source, string mode, DateTimeOffset now, int recordsRead)
    {
        var from = now.AddDays(-r.Days);
        return new LicenseUsageResult
        {
            MinimumUsers = _store.CountSince(from),
            Days = r.Days,
            FromUtc = from,
            QueriedAtUtc = now,
            Seats = r.Seats,
            Source = source,
            Mode = mode,
            Coverage = CoverageInfo.Compute(_store.Intervals(), from, now),
            TenantId = r.TenantId,
            Account = r.Account,
            RecordsRead = recordsRead,
        };
    }

    /// <summary>
    /// Gibt Namen nur nach zweimaliger, bewusster Handlung her. Jeder Zugriff
    /// landet im Protokoll, mindestens mit dem Zweck.
    /// </summary>
    public async Task<NamesResult?> ShowNamesAsync(IUsageSource source, LicenseUsageRequest r, Func<bool> firstConfirmation, Func<NamesConfirmation?> secondConfirmation, CancellationToken ct)
    {
        if (!_settings.Enabled || !_settings.NamesAllowed || r.Unattended || Check(r) is not null)
        {
            return null;
        }

        if (!firstConfirmation())
        {
            return null;
        }

        var second = secondConfirmation();
        if (second is null || second.Problem() is not null)
        {
            return null;
        }

        var now = _clock();
        var days = Math.Min(source.MaxDays ?? r.Days, r.Days);
        var from = now.AddDays(-days);
        var users = await source.ReadNamesAsync(r.DriveAppId, from, ct).ConfigureAwait(false);

        _store.Log(r.Account, "Namen angezeigt", $"Zweck: {second.PurposeText}; {users.Count} Einträge angezeigt; Zeitraum {days} Tage; Quelle {source.Name}.", now);
        return new NamesResult(users, from, now, second.PurposeText, source.Name);
    }

    /// <summary>
    /// Schreibt die Namensliste als CSV, im Kopf der Hinweis zur Mitbestimmung,
    /// Zeitraum, Quelle und Zweck. Der Export landet im Protokoll.
    /// </summary>
    public bool ExportNames(NamesResult names, string path, string account, Func<bool> confirmation)
    {
        if (!_settings.NamesAllowed || !confirmation())
        {
            return false;
        }

        // Zielordner anlegen; bei vorhandenem Ordner ist CreateDirectory ein No-op.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, NamesCsv(names), new UTF8Encoding(true));
        _store.Log(account, "Namensliste exportiert", $"Zweck: {names.Purpose}; {names.Users.Count} Einträge exportiert.", _clock());
        return true;
    }

    public static string NamesCsv(NamesResult names)
    {
        var sb = new StringBuilder();
        foreach (var line in LicenseUsageNotice.HeaderLines())
        {
            sb.Append("# ").AppendLine(line);
        }
        sb.Append("# ").AppendLine("Die Liste enthält nur Benutzer mit Anmeldung im Zeitraum. Wer fehlt, ist nicht automatisch kein Named User.");
        sb.Append("# ").AppendLine($"Zeitraum: {names.FromUtc.ToLocalTime():dd.MM.yyyy} bis {names.ToUtc.ToLocalTime():dd.MM.yyyy}; Quelle: {names.Source}; Zweck: {names.Purpose}");
        sb.AppendLine("Benutzer (UPN);Letzte Anmeldung (UTC)");
        foreach (var u in names.Users)
        {
            sb.AppendLine($"{Cell(u.UserPrincipalName)};{u.LastSignInUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)}");
        }
        return sb.ToString();
    }

    // Formelinjektion: Ein Wert, der mit einem Formelzeichen beginnt, würde
    // beim Öffnen in einer Tabellenkalkulation als Formel ausgewertet. Ein
    // vorangestelltes Apostroph verhindert das.
    private static string Cell(string s)
    {
        if (s.Length > 0 && (s[0] == '=' || s[0] == '+' || s[0] == '-' || s[0] == '@'))
        {
            s = "'" + s;
        }
        return s.Contains(';') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : s;
    }

    /// <summary>Meldet das Ereignis und schreibt den Snapshot. Liefert, ob der Snapshot gespeichert wurde.</summary>
    public static bool Publish(LicenseUsageResult o, LorvaLin.Drive.Core.Logging.IOperationsLog ops, string? snapshotPath = null)
    {

        ReportEvent(o, ops);
        var snap = new LicenseUsageSnapshot(o.QueriedAtUtc.UtcDateTime, o.MinimumUsers, o.Seats, o.Days, o.Source);
        return snap.TrySave(snapshotPath);
    }

    public static void ReportEvent(LicenseUsageResult o, LorvaLin.Drive.Core.Logging.IOperationsLog ops)
    {
        if (o.Comparison == SeatComparison.Above)
        {
            ops.Write(LorvaLin.Drive.Core.Logging.OperationsEvent.NamedUsersExceeded,
                LorvaLin.Drive.Core.Logging.LogSeverity.Warning,
                $"Mindestens {o.MinimumUsers} aktive Benutzer in {o.Days} Tagen, lizenziert {o.Seats}: Lizenzierung prüfen. Hinweis, keine Sperre.",
                o.MinimumUsers);
        }
    }
};

/// <summary>Aus einem Lauf wird ein Bericht.</summary>
public static class LicenseUsageReport
{
    public static Report Build(LicenseUsageResult r, LorvaLin.Drive.Core.Licensing.LicenseState? license)
    {
        var report = new Report("Lizenznutzung", "Auswertung der Lizenznutzung")
        {
            Notices = new[]
            {
                ("Mitbestimmungspflichtig – vor dem Einsatz klären!",
                    "Dieses Werkzeug wertet Anmeldedaten von Mitarbeiterinnen und Mitarbeitern aus den Entra-Anmeldeprotokollen aus. Auch wenn im Standard nur eine Anzahl angezeigt wird, ist es eine technische Einrichtung, die objektiv geeignet ist, Verhalten oder Leistung zu überwachen (§ 87 Abs. 1 Nr. 6 BetrVG; im öffentlichen Dienst entsprechende Regelungen des Personalvertretungsrechts). Setze es erst ein, wenn Betriebsrat oder Personalrat beteiligt und der Datenschutzbeauftragte eingebunden ist. Hinweis, keine Rechtsberatung."),
                ("Orientierungswert, kein Ersatz für die Verwaltung der Named User",
                    "Diese Zahl ist ein Orientierungswert und eine Untergrenze. Erfasst werden nur Benutzer, die sich im gewählten Zeitraum an LorvaLin.Drive angemeldet haben. Named User, die in dieser Zeit abwesend waren, etwa wegen Urlaub, Elternzeit, Krankheit oder Projektpause, fehlen in der Zählung. Die Auswertung ersetzt keine saubere Verwaltung der Named User. Maßgeblich für die Lizenzierung sind alle Personen, die LorvaLin.Drive gemäß den Lizenzbedingungen nutzen dürfen.")
            },
        };

        report.Facts.Add(("Ergebnis", r.Headline));
        report.Facts.Add(("Zeitraum", $"{r.FromUtc.ToLocalTime():dd.MM.yyyy} bis {r.QueriedAtUtc.ToLocalTime():dd.MM.yyyy} ({r.Days} Tage)"));
        report.Facts.Add(("Quelle", $"{r.Source} · {r.Mode}"));
        report.Facts.Add(("Abdeckung", r.CoverageHints.Count == 0
            ? "Zeitraum vollständig abgedeckt"
            : string.Join(" ", r.CoverageHints)));
        report.Facts.Add(("Lizenzierte Named User", r.Seats?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "nicht bekannt"));
        report.Facts.Add(("Zeitpunkt der Abfrage", r.QueriedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))));
        report.Facts.Add(("Tenant-ID", r.TenantId ?? "nicht bekannt"));
        report.Facts.Add(("Ausführendes Konto", r.Account));
        if (license is not null)
        {
            report.Facts.Add(("Lizenz", license.StatusText + (license.LicenseId is { } lid ? ", Lizenz-ID " + lid.ToString("D") : "")));
        }

        // Ampel und Text aus demselben Ergebnis: Indikator und Zusammenfassung
        // können nicht auseinanderlaufen.
        var items = new List<ReportItem>
        {
            new(r.Comparison == SeatComparison.Above ? Light.Info : Light.None, "Vergleich mit der Lizenz", r.ComparisonText),
        };
        if (r.CoverageHints.Count > 0)
        {
            items.Add(new ReportItem(Light.Info, "Abdeckung", string.Join(" ", r.CoverageHints)));
        }
        if (r.RecordsRead == 0)
        {
            items.Add(new ReportItem(Light.Yellow, "Keine Treffer", "Keine erfolgreichen Anmeldungen dieser App im Zeitraum gefunden. Stimmt die Client-ID? Gezählt wird die Client-ID von LorvaLin.Drive (Richtlinie „App-Registrierung“), nicht die des Admin-Kits."));
        }
        report.Sections.Add(new ReportSection(r.Headline, items));

        report.Notes.Add("Längere Zeiträume erfassen mehr Benutzer mit langen Abwesenheiten, aber nie alle.");
        return report;
    }
};
/// <summary>
/// Einstellungen der Lizenznutzung aus der Richtlinie.
/// </summary>
/// <remarks>
/// Werte im Schlüssel `SOFTWARE\Policies\dorsaria\LorvaLin.Drive\AdminKit`,
/// HKLM: `AdminKitClientId` (GUID), `AdminKitTenantId` (GUID),
/// `LicenseUsageEnabled` (DWORD, Standard an), `LicenseUsageNamesAllowed` (DWORD,
/// Standard aus), `LicenseUsageCertThumbprint`, `LicenseUsageWorkspaceId`,
/// `LicenseUsageRetentionMonths` (DWORD, 13 bis 120, Standard 13), `LicenseUsageDefaultDays`
/// (DWORD, 1 bis 365, Standard 90).
///
/// Ein ungültiger Wert fällt auf den Standard zurück.
/// </remarks>
public sealed record LicenseUsageSettings
{
    public const string PolicyKeyPath = @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive\AdminKit";
    public const string EnabledValue = "LicenseUsageEnabled";
    public const string NamesAllowedValue = "LicenseUsageNamesAllowed";
    public const string ClientIdValue = "AdminKitClientId";
    public const string TenantIdValue = "AdminKitTenantId";
    public const string ThumbprintValue = "LicenseUsageCertThumbprint";
    public const string WorkspaceValue = "LicenseUsageWorkspaceId";
    public const string RetentionValue = "LicenseUsageRetentionMonths";
    public const string DaysValue = "LicenseUsageDefaultDays";

    public const int DefaultDays = 90;

    /// <summary>Kleinster zulässiger Zeitraum in Tagen.</summary>
    public const int MinDays = 1;

    /// <summary>Größter zulässiger Zeitraum in Tagen: ein Jahr.</summary>
    public const int MaxDays = 365;

    public const int GraphMaxDays = 30;

    /// <summary>Voreinstellung der Speicherfrist.</summary>
    public const int DefaultRetentionMonths = 13;

    /// <summary>Kürzeste zulässige Speicherfrist.</summary>
    public const int MinRetentionMonths = 13;

    /// <summary>Längste zulässige Speicherfrist.</summary>
    public const int MaxRetentionMonths = 120;

    /// <summary>Voreinstellungen des Zeitraums in Tagen.</summary>
    public static readonly IReadOnlyList<int> PresetDays = new[] { 30, 60, 90, 180, 365 };


    public bool Enabled { get; init; } = true;
    public bool NamesAllowed { get; init; } = false;

    /// <summary>Namensliste durch die Richtlinie ausdrücklich verboten (Wert 0).</summary>
    public bool NamesDisabledByPolicy { get; init; } = false;

    /// <summary>`AdminKitClientId`, GUID der eigenen App.</summary>
    public string? ClientId { get; init; } = null;

    /// <summary>`AdminKitTenantId`, GUID des Entra-Tenants.</summary>
    public string? TenantId { get; init; } = null;

    public string? CertificateThumbprint { get; init; } = null;

    /// <summary>`LicenseUsageWorkspaceId`: Log-Analytics-Arbeitsbereich als GUID, sonst null.</summary>
    public string? WorkspaceId { get; init; } = null;

    /// <summary>`LicenseUsageRetentionMonths`, Speicherfrist der Anmeldungen in Monaten.</summary>
    public int RetentionMonths { get; init; } = DefaultRetentionMonths;

    /// <summary>`LicenseUsageDefaultDays`, Standardzeitraum in Tagen.</summary>
    public int DefaultPeriodDays { get; init; } = DefaultDays;

    /// <summary>Namen der Richtlinienwerte, die gesetzt sind.</summary>
    public IReadOnlySet<string> Locked { get; init; } = new HashSet<string>();

    public bool IsLocked(string valueName) => this.Locked.Contains(valueName);

    /// <summary>Liest die Richtlinie aus HKLM. Jeder gesetzte Wert landet in Locked; ein ungültiger Wert fällt auf den Standard zurück.</summary>
    public static LicenseUsageSettings Read(LorvaLin.Drive.Policy.IRegistryReader registry)
    {
        var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        object? Lookup(string name)
        {
            try
            {
                var value = registry.GetValue(LorvaLin.Drive.Policy.SettingsHive.LocalMachine, PolicyKeyPath, name);
                if (value is not null) locked.Add(name);
                return value;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
            {
                return null;
            }
        }
        string? Text(object? v) => v is string s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
        int? Number(object? v, int fallback, int min, int max)
            => v is int i && i >= min && i <= max ? i : fallback;

        var enabled = Lookup(EnabledValue);
        var names = Lookup(NamesAllowedValue);
        var ws = Text(Lookup(WorkspaceValue));

        return new LicenseUsageSettings
        {
            // Standard an; nur ein ausdrückliches 0 schaltet ab.
            Enabled = enabled is not int e || e != 0,
            // Namensliste nur bei ausdrücklichem 1.
            NamesAllowed = names is int n && n == 1,
            NamesDisabledByPolicy = names is int n2 && n2 == 0,
            ClientId = Text(Lookup(ClientIdValue)),
            TenantId = Text(Lookup(TenantIdValue)),
            CertificateThumbprint = NormalizeThumbprint(Text(Lookup(ThumbprintValue))),
            // Nur eine gültige GUID wird übernommen.
            WorkspaceId = IsGuid(ws) ? Guid.Parse(ws!).ToString("D") : null,
            RetentionMonths = Number(Lookup(RetentionValue), DefaultRetentionMonths, MinRetentionMonths, MaxRetentionMonths)!.Value,
            DefaultPeriodDays = Number(Lookup(DaysValue), DefaultDays, MinDays, MaxDays)!.Value,
            Locked = locked,
        };
    }

    /// <summary>Behält nur die Hex-Stellen eines Fingerabdrucks, in Großbuchstaben; bleibt keine, null.</summary>
    public static string? NormalizeThumbprint(string? value)
    => string.IsNullOrWhiteSpace(value)
        ? null
        : new string(value.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant() is { Length: > 0 } h ? h : null;

    public static bool IsGuid(string? value)
        => Guid.TryParse(value?.Trim(), out _);

    /// <summary>
    /// Die Admin-Kit `ClientId` ist die App des Werkzeugs, nicht die von
    /// LorvaLin.Drive. Liefert true, wenn sie einer der angegebenen
    /// Client-IDs von LorvaLin.Drive gleicht.
    /// </summary>
    public static bool SameAsDriveApp(string? adminClientId, params string?[] driveClientIds)
        => Guid.TryParse(adminClientId?.Trim(), out var admin)
           && driveClientIds.Any(d => Guid.TryParse(d?.Trim(), out var drive) && drive == admin);

}
