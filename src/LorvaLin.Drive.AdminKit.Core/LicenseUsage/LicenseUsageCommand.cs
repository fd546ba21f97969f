/*
 * Runs the license-usage count from command-line arguments and returns an exit code from
 * LicenseUsageExit. It prints the notice header, stops if the policy disables the tool, and opens
 * the history store. It then resolves IDs, the tenant and the licensed seat count from arguments,
 * policy settings, the store, machine configuration and the license file, in that order of
 * precedence. A portal file is used as the source if one is given. Otherwise it checks the admin
 * registration, picks certificate or delegated tokens and a Log Analytics or Graph source. The
 * runner's result is published for the readiness check, saved as a report and summarized on the
 * output writer.
 */
using System.Runtime;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Licensing;
using LorvaLin.Drive.Policy;
using Microsoft.Data.Sqlite;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>Das Werkzeug „Ermitteln“. Zwei Anmeldewege: als Person (delegiert) oder unbeaufsichtigt als App-only mit Zertifikat; alternativ wird eine Portal-Datei ausgewertet.</summary>
public static class LicenseUsageCommand
{
    /// <summary>
    /// These are key names for values that LicenseUsageStore.Setting reads as fallbacks when
    /// neither the arguments nor the policy supply a value.
    /// </summary>
    public const string SettingClientId = "AdminKitClientId";
    public const string SettingTenantId = "AdminKitTenantId";
    public const string SettingThumbprint = "CertThumbprint";
    public const string SettingDriveAppId = "DriveAppId";
    public const string SettingSeats = "Seats";
    public const string SettingWorkspace = "WorkspaceId";

    /// <summary>
    /// This shared data folder is the report location for unattended runs; attended runs default to
    /// the user's documents folder instead.
    /// </summary>
    public static string DefaultReportDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorvaLin.Drive", "AdminKit", "Berichte");

    public static async Task<int> RunAsync(string[] args, TextWriter output, CancellationToken ct = default,
        IRegistryReader? registry = null, IOperationsLog? ops = null, string? snapshotPath = null)
    {
        string? Cli(string name)
        {
            // The lookup is case-insensitive, and the following argument counts as the value only
            // if it does not start with "--"; for example, "--tage --interaktiv" gives null for
            // --tage.
            int index = Array.FindIndex(args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal) ? args[index + 1] : null;
        }

        bool Flag(string name) => args.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        int? PositiveInt(string name)
        {
            string? value = Cli(name);
            // The value is parsed with the invariant culture; a missing value or a value that is
            // not a number gives null, so the next fallback applies.
            return value is not null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : null;
        }

        registry ??= new WindowsRegistryReader();
        bool unattended = Flag("--unbeaufsichtigt");

        // Der Hinweis zur Mitbestimmung wird bei jedem Lauf gezeigt; die Bestätigung wird mit Person und Zeitpunkt im Verlauf eingetragen.
        LicenseUsageSettings settings = LicenseUsageSettings.Read(registry);
        // The header is printed before the Enabled check, so even a run that the policy disables
        // shows the notice.
        foreach (string line in LicenseUsageNotice.HeaderLines())
        {
            output.WriteLine(line);
        }

        output.WriteLine();
        if (!settings.Enabled)
        {
            output.WriteLine("Durch Richtlinie deaktiviert.");
            return LicenseUsageExit.Disabled;
        }

        LicenseUsageStore store;
        try
        {
            // Passing a null --datenbank value leaves the choice of database location to the
            // store.
            store = new LicenseUsageStore(Cli("--datenbank"));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SqliteException)
        {
            // Ohne Zugriff auf die Historie keine Auswertung.
            output.WriteLine($"Historie nicht zugänglich ({ex.Message}). Das Admin-Kit als Administrator bzw. mit dem Konto ausführen, das die Historie angelegt hat.");
            return LicenseUsageExit.Error;
        }

        string account = LicenseUsageStore.CurrentAccount;
        // The confirmation is recorded only for attended runs that pass the flag, and only once
        // per account.
        if (!unattended && Flag("--hinweis-gelesen") && !store.HasConfirmedNotice(account))
        {
            store.Log(account, "Hinweis zur Mitbestimmung bestätigt", "Kommandozeile (--hinweis-gelesen)");
        }

        LorvaLin.Drive.Core.Configuration.MachineSettings machine = new ConfigurationLoader(registry).Load().Machine;
        // The app whose sign-ins are counted comes from the argument, then the stored setting,
        // then the machine configuration.
        string? driveAppId = Cli("--app-id") ?? store.Setting(SettingDriveAppId) ?? machine.ClientId;
        // The admin client ID deliberately has no machine-configuration fallback, because that
        // configured ID belongs to the counted app and is rejected further down.
        string? clientId = Cli("--admin-client-id") ?? settings.ClientId ?? store.Setting(SettingClientId);
        string? tenantId = Cli("--admin-tenant-id") ?? settings.TenantId ?? store.Setting(SettingTenantId) ?? machine.TenantId;
        string? workspaceId = Cli("--workspace") ?? settings.WorkspaceId ?? store.Setting(SettingWorkspace);

        // Lizenzierte Anzahl: Kommandozeile > gespeicherte Einstellung > Lizenzdatei auf diesem Rechner. Die Lizenzdatei wird nur gelesen; eine Testlizenz wird nicht angelegt.
        LicenseState? license = null;
        try
        {
            using DriveLicenseService lic = new DriveLicenseService(new DriveLicenseOptions { PersistTrial = false, ConfiguredTenant = () => machine.TenantId });
            license = lic.Current();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Lizenzdatei gesperrt oder unlesbar: ohne Lizenzangabe weiter.
        }

        // The stored seat value is parsed with int.TryParse without a culture; for example, with
        // no --lizenziert argument and a stored value of "25", seats is 25, and the license file
        // is consulted only when both are missing.
        int? seats = PositiveInt("--lizenziert") ?? (int.TryParse(store.Setting(SettingSeats), out var s) ? s : (int?)null) ?? license?.Seats;
        LicenseUsageRequest request = new()
        {
            DriveAppId = driveAppId ?? string.Empty,
            Days = PositiveInt("--tage") ?? settings.DefaultPeriodDays,
            Seats = seats,
            TenantId = tenantId,
            Account = account,
            Unattended = unattended,
        };

        string? datei = Cli("--datei");
        IUsageSource source;
        string mode;
        // A portal file needs no sign-in, so this branch skips the ID checks and the choice of
        // token provider.
        if (datei is not null)
        {
            source = new PortalFileUsageSource(datei);
            mode = "Datei";
        }
        else
        {
            if (!LicenseUsageSettings.IsGuid(clientId) || string.IsNullOrWhiteSpace(tenantId))
            {
                output.WriteLine("Die App-Registrierung des Admin-Kits ist nicht eingestellt (Client-ID und Tenant-ID). Sie ist eine eigene Registrierung, nicht die von LorvaLin.Drive; Anleitung im Admin-Kit-Handbuch, Abschnitt „Lizenznutzung“.");
                return LicenseUsageExit.Error;
            }

            // LorvaLin.Drive darf keine Berechtigungen für die Anmeldeprotokolle bekommen. Deshalb ist die Client-ID des Admin-Kits von der von LorvaLin.Drive zu unterscheiden.
            if (LicenseUsageSettings.SameAsDriveApp(clientId, driveAppId, machine.ClientId))
            {
                output.WriteLine("Die Client-ID des Admin-Kits ist dieselbe wie die von LorvaLin.Drive. Die App-Registrierung von LorvaLin.Drive darf keine Berechtigungen für die Anmeldeprotokolle bekommen; bitte eine eigene Registrierung für das Admin-Kit anlegen.");
                return LicenseUsageExit.Error;
            }

            ITokenProvider tokens;
            if (unattended)
            {
                // A thumbprint given as an argument is normalized; if it normalizes to null, the
                // policy and then the stored setting are used; with none of them the exit code is
                // Login.
                string? thumbprint = LicenseUsageSettings.NormalizeThumbprint(Cli("--zertifikat")) ?? settings.CertificateThumbprint ?? store.Setting(SettingThumbprint);
                if (thumbprint is null)
                {
                    output.WriteLine("Für den unbeaufsichtigten Lauf fehlt der Zertifikat-Fingerabdruck (Richtlinie oder --zertifikat).");
                    return LicenseUsageExit.Login;
                }

                tokens = new CertificateTokenProvider(clientId, tenantId, thumbprint);
            }
            else
            {
                tokens = new DelegatedTokenProvider(clientId, tenantId, interactive: Flag("--interaktiv"));
            }

            // A workspace value that is a GUID selects Log Analytics; anything else, including
            // null, falls back to Graph sign-in logs.
            source = LicenseUsageSettings.IsGuid(workspaceId)
                ? new LogAnalyticsUsageSource(tokens, workspaceId!)
                : new GraphUsageSource(tokens);
            mode = tokens.Mode;
        }

        // Progress<T> raises its handler through the synchronization context captured here, or on
        // the thread pool if there is none, so progress lines may be written asynchronously to the
        // run.
        Progress<UsageProgress> progress = new(p => output.WriteLine(p.Message));
        LicenseUsageRun run = await new LicenseUsageRunner(store, settings).RunAsync(source, request, mode, progress, ct).ConfigureAwait(false);
        if (!run.Ok)
        {
            output.WriteLine($"FEHLER: {run.Error}");
            // A failed run without an error kind maps the enum's default value through
            // LicenseUsageExit.For.
            return LicenseUsageExit.For(run.ErrorKind.GetValueOrDefault());
        }

        LicenseUsageResult result = run.Result!;
        // A failure to publish only adds a hint further down; it does not change the exit code.
        bool snapshotOk = LicenseUsageRunner.Publish(result, ops ?? AdminOps.Log, snapshotPath);
        Report report = LicenseUsageReport.Build(result, license);
        string directory = Cli("--bericht") ?? (unattended
            ? DefaultReportDirectory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LorvaLin.Drive Admin-Kit"));
        // The timestamp in the file name keeps each run from overwriting earlier reports in the
        // same folder.
        string path = report.Save(directory, $"auswertung-lizenznutzung-{DateTime.Now:yyyyMMdd-HHmmss}");

        output.WriteLine(result.Headline);
        output.WriteLine("Diese Zahl ist ein Orientierungswert und eine Untergrenze. Erfasst werden nur Benutzer, die sich im gewählten Zeitraum an LorvaLin.Drive angemeldet haben. Named User, die in dieser Zeit abwesend waren, etwa wegen Urlaub, Elternzeit, Krankheit oder Projektpause, fehlen in der Zählung. Die Auswertung ersetzt keine saubere Verwaltung der Named User. Maßgeblich für die Lizenzierung sind alle Personen, die LorvaLin.Drive gemäß den Lizenzbedingungen nutzen dürfen.");
        output.WriteLine(result.ComparisonText);
        foreach (string hinweis in result.CoverageHints)
        {
            output.WriteLine(hinweis);
        }

        output.WriteLine($"Auswertung: {path}");
        if (!snapshotOk)
        {
            output.WriteLine($"Hinweis: Ergebnis nicht für den Bereitschaftscheck gespeichert ({LicenseUsageSnapshot.DefaultPath}, Administratorrechte nötig).");
        }

        // This check comes after the report is saved and the summary printed, so a run with no
        // hits still leaves a report behind.
        if (result.RecordsRead == 0)
        {
            output.WriteLine("Keine erfolgreichen Anmeldungen dieser App im Zeitraum gefunden. Stimmt die Client-ID? Gezählt wird die Client-ID von LorvaLin.Drive (Richtlinie „App-Registrierung“), nicht die des Admin-Kits.");
            return LicenseUsageExit.NoHits;
        }

        // Only the Above comparison changes the exit code; every other comparison, including an
        // unknown seat count, returns Ok.
        return result.Comparison == SeatComparison.Above ? LicenseUsageExit.AboveSeats : LicenseUsageExit.Ok;
    }
}
