/*
 * Builds a read-only readiness report for administrators before deployment. Run records two host
 * facts, then adds one section per area in a fixed order; each section comes from a builder that
 * queries IReadinessEnvironment (registry values, files, volume data, configuration, license
 * state) and returns ReportItems that pair a traffic light with a finding and an optional remedy.
 * The builders share no state: each gets only the environment, the machine settings Run reads
 * once, and the options. The terminal server/FSLogix section is added only on a session host, or
 * when FSLogix has an Enabled DWORD. License and EditionLimits are internal, so they can also be
 * used outside Run.
 */
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Storage;
using LorvaLin.Drive.Policy;
using Microsoft.Win32;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Betriebsprüfung aus Sicht des Administrators vor dem Einsatz:
/// Host, Speicherorte, Terminalserver, Lizenz, Virenscanner, Anmeldung und Office-Konten.
/// Verändert nichts.
/// </summary>
public static class ReadinessCheck
{
    /// <summary>
    /// Machine policy key. Its value names are listed as set computer policies, and it is also
    /// searched for the leftover CbfsRuntimeKey value.
    /// </summary>
    const string PolicyKey = @"SOFTWARE\Policies\dorsaria\LorvaLin.Drive";
    /// <summary>
    /// Non-policy machine key. It is read here only to look for the leftover CbfsRuntimeKey value.
    /// </summary>
    const string MachineKey = @"SOFTWARE\dorsaria\LorvaLin.Drive";
    /// <summary>
    /// FSLogix profile settings. Run reads this key to decide whether the RDS section appears, and
    /// Rds reads it for the container details.
    /// </summary>
    const string FsLogixKey = @"SOFTWARE\FSLogix\Profiles";
    const string RdsPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
    /// <summary>
    /// Bytes per gibibyte, typed long so that GB settings multiplied by it stay in 64-bit range;
    /// for example, 20 * G is 21,474,836,480.
    /// </summary>
    const long G = 1024L * 1024 * 1024;

    /// <summary>
    /// Sections appear in the report in the order they are added here. The closing note points to
    /// the tenant checks that this offline check does not cover.
    /// </summary>
    public static Report Run(IReadinessEnvironment env, ReadinessOptions options)
    {
        var report = new Report("Bereitschaftscheck", "Bereitschaftscheck LorvaLin.Drive");
        // Machine settings are read once and passed to every builder that needs them, so all
        // sections judge the same configuration.
        var m = env.Configuration().Machine;
        // Session host is tested before server, so a server that also hosts sessions is reported
        // as a session host.
        report.Facts.Add(("Rechner", env.IsSessionHost ? "Sitzungshost (Terminalserver)" : env.IsServer ? "Windows Server" : "Arbeitsplatz"));
        // HostPersistent is tri-state: null means the administrator gave no answer. Storage and
        // Rds judge null differently from an explicit false.
        report.Facts.Add(("Host persistent", options.HostPersistent is null ? "nicht angegeben" : options.HostPersistent.Value ? "ja (vom Administrator bestätigt)" : "nein (vom Administrator angegeben)"));

        report.Sections.Add(new ReportSection("Installation und Richtlinien",
            Installation(env, m)));
        report.Sections.Add(new ReportSection("Speicherorte und Cache-Volume", Storage(env, m, options)));
        // Any DWORD named Enabled is enough here, even 0. Rds then reports FSLogix as switched
        // off, because it counts only a value of 1.
        if (env.IsSessionHost || env.Value(RegistryHive.LocalMachine, FsLogixKey, "Enabled") is int)
        {
            report.Sections.Add(new ReportSection("Terminalserver und FSLogix", Rds(env, m, options)));
        }
        report.Sections.Add(new ReportSection("Lizenz", License(env)));
        report.Sections.Add(new ReportSection("Virenscanner", Antivirus(env, m)));
        report.Sections.Add(new ReportSection("Anmeldung und Office", Login(env, m, options)));
        report.Sections.Add(new ReportSection("Explorer", Overlays(env)));
        report.Notes.Add("App-Registrierung, Berechtigungen und Zielbibliotheken prüft der Bereitschaftscheck mit Anmeldung (Abschnitt „Tenant“), sonst bitte im Entra-Portal prüfen: Umleitungs-URI http://localhost, delegierte Graph- und SharePoint-Berechtigungen, Administratorzustimmung (BERECHTIGUNGEN.md).");
        return report;
    }

    static List<ReportItem> Installation(IReadinessEnvironment env, MachineSettings m)
    {
        var items = new List<ReportItem>();
        // The path is built from the process's ProgramFiles folder. In a 32-bit process on 64-bit
        // Windows, that resolves to the x86 Program Files folder.
        var exe = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LorvaLin.Drive", "LorvaLin.Drive.Agent.exe");
        // A missing agent is only Info, because the check is also meant to run before rollout.
        items.Add(env.FileExists(exe) ? new ReportItem(Light.Green, "LorvaLin.Drive installiert", exe) :
            new ReportItem(Light.Info, "LorvaLin.Drive installiert", "Nicht installiert (Prüfung vor dem Rollout).", "Installation mit install.cmd (Administratorrechte)."));

        // The event channel counts as registered when a subkey with its name exists under the
        // WINEVT Channels key. The name is matched case-insensitively.
        bool registered = env.SubKeys(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WINEVT\Channels").Contains("LorvaLin.Drive/Betrieb", StringComparer.OrdinalIgnoreCase);
        // The channel result is reported only when the agent exists. Before installation, an
        // unregistered channel is expected and would be a false warning.
        if (env.FileExists(exe))
        {
            items.Add(registered
                ? new ReportItem(Light.Green, "Ereigniskanal „LorvaLin.Drive/Betrieb“", "Registriert.")
                : new ReportItem(Light.Yellow, "Ereigniskanal „LorvaLin.Drive/Betrieb“",
                    "Nicht registriert; Ereignisse gehen ins Anwendungsprotokoll.", "install.cmd erneut ausführen (registriert den Kanal)."));
        }

        // On servers and session hosts, the connection text adds that the setting applies to every
        // user of the computer, both in the green and the red case.
        bool computer = env.IsSessionHost || env.IsServer;
        items.Add(ConnectionRules.IsComplete(m)
            ? new ReportItem(Light.Green, "Verbindung zu Microsoft 365",
                "Client-ID und Tenant-ID gesetzt (" + ConnectionRules.SourceText(m) + ")." + (computer ? " Die Verbindung gilt für alle Benutzer dieses Computers." : ""))
            : new ReportItem(Light.Red, "Verbindung zu Microsoft 365",
                "Client-ID bzw. Tenant-ID fehlt. Benutzer sehen „Verbindung fehlt“, es werden keine Laufwerke eingebunden; ohne Administratorrechte können sie die Verbindung nicht einrichten." + (computer ? " Die Verbindung gilt für alle Benutzer dieses Computers." : ""),
                "Client-ID und Tenant-ID einmalig für diesen Computer setzen: Gruppenrichtlinie „Anmeldung: App-Registrierung“ bzw. Intune, bei der Installation mit CLIENTID=… TENANTID=… oder in der Konfigurations-App als Administrator (Seite „Verbindung“). Erst danach Benutzer anmelden lassen."));

        // Lists policy value names without the leftover key, sorted case-insensitively and joined
        // with commas, or "keine" when none are set. This item is always Info.
        var policyValues = env.ValueNames(RegistryHive.LocalMachine, PolicyKey)
            .Where(n => !n.Equals("CbfsRuntimeKey", StringComparison.OrdinalIgnoreCase)).ToList();
        items.Add(new ReportItem(Light.Info, "Gesetzte Computerrichtlinien",
            policyValues.Count == 0 ? "keine"
            : string.Join(", ", policyValues.Order(StringComparer.OrdinalIgnoreCase))));

        // Altlasten aus 0.3.x: CBFS-Runtime-Lizenzschlüssel.
        var leftovers = new List<string>();
        // Five places are searched for the leftover key: the policy value, the machine value, the
        // machine-wide environment variable, and two files. Any hit makes the item yellow and
        // names every hit.
        if (env.ValueNames(RegistryHive.LocalMachine, PolicyKey).Contains("CbfsRuntimeKey", StringComparer.OrdinalIgnoreCase))
        { leftovers.Add("Richtlinienwert CbfsRuntimeKey"); }
        if (env.ValueNames(RegistryHive.LocalMachine, MachineKey).Contains("CbfsRuntimeKey", StringComparer.OrdinalIgnoreCase))
        { leftovers.Add("Registry-Wert CbfsRuntimeKey"); }
        if (env.ValueNames(RegistryHive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment").Contains("LORVALIN_CBFS_RUNTIMEKEY", StringComparer.OrdinalIgnoreCase))
        { leftovers.Add("Umgebungsvariable LORVALIN_CBFS_RUNTIMEKEY"); }
        foreach (var path in new[] {
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LorvaLin.Drive", "cbfs-runtime.key"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorvaLin.Drive", "cbfs-runtime.key") })
        {
            if (env.FileExists(path)) { leftovers.Add("Datei " + path); }
        }
        items.Add(leftovers.Count == 0 ? new ReportItem(Light.Green, "Altlasten aus 0.3.x", "Keine gefunden.")
            : new ReportItem(Light.Yellow, "Altlasten aus 0.3.x",
                string.Join(", ", leftovers) + " (ab 0.3.2 wirkungslos).",
                "Entfernen; install.cmd löscht den Registry-Wert, Umgebungsvariable und Datei bitte von Hand."));
        return items;
    }

    /// <summary>
    /// Checks the cache volume, where the cache root lies (profile, network, local NTFS), where the
    /// journal lies, and whether unsent data could be lost on a non-persistent host.
    /// </summary>
    static List<ReportItem> Storage(IReadinessEnvironment env, MachineSettings m, ReadinessOptions o)
    {
        var items = new List<ReportItem>();

        // The expanded root is used for display, the volume lookup and the profile and network
        // tests. env.CacheRoot below gets the unexpanded setting.
        var root = Environment.ExpandEnvironmentVariables(m.CacheRoot);
        var volume = env.Volume(root);
        // The reserve is the larger of a percentage of the volume and a minimum in GB. Percent is
        // multiplied before dividing, to keep integer precision. Example: 500 GB total at 5 % is
        // 25 GB; with a 10 GB minimum, the reserve is 25 GB.
        var reserve = volume is { } v ? Math.Max(v.Total * m.ReservePercent / 100, m.ReserveMinGB * G) : m.ReserveMinGB * G;
        if (volume is { } volume1)
        {
            // A positive CacheBudgetGB wins; otherwise the budget is CacheBudgetPercent of the
            // volume size. Example: budget 0 and 10 % of 500 GB gives 50 GB.
            long budget = m.CacheBudgetGB > 0 ? m.CacheBudgetGB * G : volume1.Total * m.CacheBudgetPercent / 100;
            // Red when free space is below the reserve, yellow when it is below reserve plus
            // budget, green otherwise. Example: reserve 25, budget 50 and 60 GB free gives yellow.
            // The GB figures in the text are integer-divided, so they round down.
            var light = volume1.Free < reserve ? Light.Red : volume1.Free < reserve + budget ? Light.Yellow : Light.Green;
            items.Add(new ReportItem(light, "Cache-Volume",
                $"{root}: {volume1.Free / G:N0} von {volume1.Total / G:N0} GB frei; Reserve {reserve / G:N0} GB, Cache-Budget {budget / G:N0} GB.",
                light == Light.Green ? null : "Mehr Platz schaffen oder Richtlinien „Cache-Budget und Volume-Reserve“ bzw. „Cache-Stammverzeichnis“ anpassen."));
        }
        else
        {
            // When the volume cannot be determined, the item is yellow and no reserve or budget is
            // shown.
            items.Add(new ReportItem(Light.Yellow, "Cache-Volume", root + ": freier Platz nicht ermittelbar.", "Pfad prüfen (Richtlinie „Cache-Stammverzeichnis“)."));
        }

        // Profile detection uses the profile of the user running the check. A root also counts as
        // in-profile if it contains \AppData\, or if it still holds a literal %LOCALAPPDATA%,
        // which ExpandEnvironmentVariables leaves in place when the variable is undefined.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        bool inProfile = root.StartsWith(home, StringComparison.OrdinalIgnoreCase)
            || root.Contains(@"\AppData\", StringComparison.OrdinalIgnoreCase)
            || root.Contains("%LOCALAPPDATA%", StringComparison.OrdinalIgnoreCase);
        items.Add(inProfile
            ? new ReportItem(Light.Red, "Lese-Cache nicht im Profilcontainer", "Das Cache-Stammverzeichnis " + root + " liegt im Benutzerprofil.", @"Lokalen Pfad außerhalb des Profils wählen, z. B. D:\LorvaLinCache.")
            : new ReportItem(Light.Green, "Lese-Cache nicht im Profilcontainer", root));

        // A null result means the local-disk check gave no answer. In that case only the
        // network-path test below runs, and no item is added if the path is not a network path.
        var rootCheck = env.CacheRoot(m.CacheRoot);
        if (rootCheck is not null)
        {
            var fallback = Environment.ExpandEnvironmentVariables(CacheRootCheck.FallbackRoot);
            // A failed check is red only when marked Dangerous, otherwise yellow. The text names
            // the fallback root the agent is said to use.
            items.Add(rootCheck.Ok
                ? new ReportItem(Light.Green, "Cache-Stammverzeichnis lokal", root + ": lokaler NTFS-Datenträger.")
                : new ReportItem(rootCheck.Dangerous ? Light.Red : Light.Yellow,
                    "Cache-Stammverzeichnis lokal", $"{root}: {rootCheck.Reason}. Der Agent weicht auf {fallback} aus (Ereignis 3070).",
                    @"Lokalen NTFS-Datenträger verwenden, z. B. D:\LorvaLinCache (Richtlinie „Cache-Stammverzeichnis“). Netzwerkfreigaben und Wechseldatenträger sind nicht zulässig, weil die Datenbanken dort beschädigt werden können."));
        }
        else if (env.IsNetworkPath(root))
        {
            items.Add(new ReportItem(Light.Red, "Cache-Stammverzeichnis lokal", root + " liegt auf einer Netzwerkfreigabe.", "Lokalen Datenträger verwenden."));
        }

        // Storage information describes the current session: where %LOCALAPPDATA% really lies and
        // whether the profile persists.
        var storage = env.Storage();
        items.Add(storage.ProfileOnNetwork
            ? new ReportItem(Light.Red, "Journal nicht auf SMB", "%LOCALAPPDATA% liegt auf einer Netzwerkfreigabe (" + storage.LocalAppData + "); LorvaLin.Drive weicht auf den Host aus (Ereignis 3013).", @"AppData\Local nicht umleiten; Profilcontainer (FSLogix) verwenden.")
            : new ReportItem(Light.Green, "Journal nicht auf SMB", "%LOCALAPPDATA% lokal bzw. im Container (" + storage.LocalAppData + ")."));

        // Placement value 1 is treated as the "local only" setting.
        bool placementLocal = m.UnsentPlacement == 1;
        // Red only when the administrator stated the host is not persistent, and either placement
        // is local-only or the profile does not persist. If both hold, the text names the
        // placement. For null, a yellow item asks for an answer; an explicit true adds nothing.
        if (o.HostPersistent is false && (placementLocal || !storage.ProfilePersistent))
        {
            items.Add(new ReportItem(Light.Red, "Ungesendete Daten auf nicht persistentem Host",
                placementLocal ? "Richtlinie „Ablage ungesendeter Inhalte: Nur lokal“ auf einem nicht persistenten Host." : "Das Profil ist nicht dauerhaft; ungesendete Daten lägen auf dem Host.",
                "„Profil mit Überlauf auf den Host“ verwenden und Profilcontainer einsetzen; Host vor einem Neuaufbau leeren lassen (verwaiste Uploads exportieren)."));
        }
        else if (o.HostPersistent is null)
        {
            items.Add(new ReportItem(Light.Yellow, "Host persistent?", "Nicht angegeben.", "Bestätigen, ob der Host persistent ist (--host-persistent ja|nein); bei nicht persistenten Hosts ist „Nur lokal“ ROT."));
        }
        return items;
    }

    /// <summary>
    /// Evaluates FSLogix container size, exclusions and concurrent sessions, volatile profiles,
    /// broker operation and RDS session limits.
    /// </summary>
    static List<ReportItem> Rds(IReadinessEnvironment env, MachineSettings m, ReadinessOptions o)
    {
        var items = new List<ReportItem>();
        var storage = env.Storage();
        // FSLogix counts as on only when Enabled is a DWORD equal to 1.
        bool fslogix = env.Value(RegistryHive.LocalMachine, FsLogixKey, "Enabled") is int fe && fe == 1;
        if (fslogix)
        {
            // A missing or non-DWORD size is taken as 30000 MB, shown as 29 GB (30000 / 1024 ≈
            // 29.3).
            var sizeMb = env.Value(RegistryHive.LocalMachine, FsLogixKey, "SizeInMBs") is int sm ? sm : 30000;
            items.Add(new ReportItem(Light.Info, "FSLogix-Profilcontainer",
                $"Eingeschaltet, Größe {sizeMb / 1024.0:N0} GB"
                + (storage.InFsLogixContainer ? $", Profil dieser Sitzung im Container, {storage.ProfileFreeBytes / (double)G:N1} GB frei" : ", Profil dieser Sitzung nicht im Container erkannt")
                + "."));
            // The effective cap is the smaller of the unsent-data limit and half the container.
            // The item is yellow when the container is under twice the limit. Example: a 10240 MB
            // limit and a 15000 MB container give 14.6 < 20, so yellow, with a cap of about 7 GB.
            double cap = Math.Min(m.UnsentProfileMaxMB / 1024.0, sizeMb / 1024.0 / 2);
            items.Add(new ReportItem(sizeMb / 1024.0 < 2 * m.UnsentProfileMaxMB / 1024.0 ? Light.Yellow : Light.Green,
                "Container-Größe für ungesendete Daten",
                $"Grenze für ungesendete Daten im Profil {m.UnsentProfileMaxMB / 1024.0:N0} GB; wirksam höchstens die Hälfte des freien Containerplatzes (bei leerem Container etwa {cap:N0} GB).",
                sizeMb / 1024.0 < 2 * m.UnsentProfileMaxMB / 1024.0 ? "Container vergrößern oder die Grenze verkleinern, damit der Überlauf auf den Host die Ausnahme bleibt." : null));
            items.Add(storage.ExcludedByRedirections
                ? new ReportItem(Light.Red, "FSLogix-Ausschlüsse", "redirections.xml schließt " + storage.ExclusionRule + @" aus – %LOCALAPPDATA%\LorvaLin.Drive liegt dann nicht im Container (Ereignis 3014).", @"Ausschluss entfernen bzw. Include für AppData\Local\LorvaLin.Drive ergänzen.")
                : new ReportItem(Light.Green, "FSLogix-Ausschlüsse", @"AppData\Local\LorvaLin.Drive liegt im Container."));
            // A missing ProfileType counts as 0, which is green; any other value is yellow.
            var profileType = env.Value(RegistryHive.LocalMachine, FsLogixKey, "ProfileType") is int pt ? pt : 0;
            items.Add(new ReportItem(profileType == 0 ? Light.Green : Light.Yellow, "Gleichzeitige Sitzungen (FSLogix ProfileType)",
                profileType == 0 ? "0 (nur eine Sitzung je Profil)." : $"{profileType} (gleichzeitige Sitzungen möglich); zweite Sitzungen bekommen einen schreibgeschützten bzw. temporären Container – LorvaLin.Drive arbeitet dort nur lesend.",
                profileType == 0 ? null : "Benutzer auf eine Sitzung beschränken (fSingleSessionPerUser = 1)."));
        }
        else
        {
            items.Add(new ReportItem(Light.Yellow, "FSLogix-Profilcontainer", "Nicht eingeschaltet.",
                "Ohne Profilcontainer bleiben ungesendete Daten nur bei servergespeicherten Profilen mit dem Benutzer verbunden; Profilcontainer empfohlen (RDS-BETRIEB.md)."));
        }

        // Counts ProfileList entries whose CentralProfile string ends in .man; entries with
        // non-string or absent values are skipped.
        int mandatory = env.SubKeys(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")
            .Count(sid => env.Value(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid, "CentralProfile") is string cp && cp.EndsWith(".man", StringComparison.OrdinalIgnoreCase));
        // DeleteRoamingCache counts as set only when it is DWORD 1. It matters below only when
        // FSLogix is off.
        bool deleteRoaming = env.Value(RegistryHive.LocalMachine,
            @"SOFTWARE\Policies\Microsoft\Windows\System", "DeleteRoamingCache") is int d && d == 1;
        // The profile counts as volatile if any mandatory profile exists, if roaming caches are
        // deleted without FSLogix, or if the current session's profile is discarded at logoff or
        // temporary.
        bool volatileProfile = mandatory > 0 || (deleteRoaming && !fslogix)
            || storage.Profile is ProfileKind.DiscardedAtLogoff or ProfileKind.Temporary;
        items.Add(!volatileProfile
            ? new ReportItem(Light.Green, "Verbindliche bzw. temporäre Profile", "Keine gefunden.")
            : new ReportItem(o.HostPersistent == false ? Light.Red : Light.Yellow,
                "Verbindliche bzw. temporäre Profile",
                (mandatory > 0 ? $"{mandatory} verbindliche Profile (.man); " : "")
                + (deleteRoaming && !fslogix ? "lokale Kopien servergespeicherter Profile werden bei der Abmeldung gelöscht; " : "")
                + "Journal und ungesendete Inhalte liegen dann auf dem Host (Ereignis 3012).",
                "Profilcontainer verwenden; auf nicht persistenten Hosts sonst Datenverlust bei ungesendeten Änderungen."));

        if (env.IsSessionHost)
        {
            items.Add(new ReportItem(Light.Info, "Broker-Betrieb",
                "Hostwechsel zwischen zwei Anmeldungen ist der Normalfall: ungesendete Daten im Profil wandern mit, Überlauf bleibt auf dem Host.",
                "Überlauf beobachten (Ereignis 3015, Indikator Unsent MB); Grenze im Profil so wählen, dass er die Ausnahme bleibt."));
        }

        // Null and 0 both mean unlimited. Values of one hour or more show as hours with one
        // decimal, shorter ones as whole minutes. Example: 5400000 ms gives 1.5 h, and 900000 ms
        // gives 15 min.
        static string Duration(int? ms)
        {
            if (ms is null or 0) { return "nicht begrenzt"; }
            var t = TimeSpan.FromMilliseconds(ms.Value);
            return t.TotalHours >= 1 ? $"{t.TotalHours:N1} h" : $"{t.TotalMinutes:N0} min";
        }
        // Only DWORD values are used; anything else counts as not set.
        int? RdsPolicyInt(string name) =>
            env.Value(RegistryHive.LocalMachine, RdsPolicyKey, name) is int v ? v : null;
        int? idle = RdsPolicyInt("MaxIdleTime"), disconnected = RdsPolicyInt("MaxDisconnectionTime"), active = RdsPolicyInt("MaxConnectionTime");
        // Values 1 and 0 map to yes and no. Absence, and any other number, show as "nicht
        // gesetzt".
        int? single = env.Value(RegistryHive.LocalMachine, RdsPolicyKey, "fSingleSessionPerUser") is int sp ? sp : null;
        items.Add(new ReportItem(Light.Info, "Leerlauf und Sitzungslimits (RDS-Richtlinien)",
            $"Leerlauf {Duration(idle)}, getrennte Sitzung {Duration(disconnected)}, aktive Sitzung {Duration(active)}, eine Sitzung je Benutzer: "
                + (single switch { 1 => "ja", 0 => "nein", _ => "nicht gesetzt" }) + ".",
            $"Eine Abmeldung nach Leerlauf gilt wie eine normale Abmeldung: Rest wird hochgeladen, wenn voraussichtlich in {m.LogoffUploadSeconds} s schaffbar, sonst beim nächsten Start (beliebiger Host)."));
        return items;
    }

    /// <summary>
    /// Lazy iterator, so the code runs only when enumerated, as in License. It yields nothing when
    /// the license has no limited edition. All feature checks use one UtcNow snapshot, so they
    /// agree with each other.
    /// </summary>
    internal static IEnumerable<ReportItem> EditionLimits(IReadinessEnvironment env, LicenseState l)
    {
        var now = DateTimeOffset.UtcNow;
        if (EditionDrives.LimitedEditionName(l, now) is not { } edition) { yield break; }
        yield return new ReportItem(Light.Info, "Edition", edition + ": " + EditionDrives.LimitsText(l, now));
        // A missing multi-user feature only matters on a server or session host, where the edition
        // works read-only.
        if (!l.Has(Feature.MultiUserHost, now))
        {
            // Diese Edition läuft auf einem mehrbenutzerfähigen Windows nur lesend.
            if (env.IsServer || env.IsSessionHost)
            {
                yield return new ReportItem(Light.Yellow, "Edition auf Mehrbenutzer-Host",
                    edition + " läuft auf diesem Rechner (Windows Server bzw. Windows für mehrere Sitzungen) nur lesend.", "Für diesen Einsatz ist die Edition Standard nötig.");
            }
        }
        if (!l.Has(Feature.CentralDriveAssignment, now))
        {
            var cfg = env.Configuration();
            // A source counts as central when it is a policy source or the literal "Installation".
            bool on(string? source) => ConfigurationLoader.IsPolicy(source) || source == "Installation";
            // Counts centrally assigned drives and lists, plus one each for Teams, OneDrive and
            // site search when they are enabled by a central source. Example: two policy drives
            // and Teams from policy gives 3.
            int extra = cfg.Drives.Count(d => on(d.Source)) + cfg.Lists.Count(x => on(x.Source))
                + (cfg.Teams.Enabled && on(cfg.Teams.Sources.GetValueOrDefault("Enabled")) ? 1 : 0)
                + (cfg.OneDrive.Enabled && on(cfg.OneDrive.Sources.GetValueOrDefault("Enabled")) ? 1 : 0)
                + (cfg.SiteSearch.Enabled && on(cfg.SiteSearch.Sources.GetValueOrDefault("Enabled")) ? 1 : 0);
            if (extra > 0)
            {
                yield return new ReportItem(Light.Yellow, "Edition mit Laufwerkszuweisung per Richtlinie",
                    $"{extra} Laufwerk(e) bzw. Automatik(en) kommen aus einer Gruppenrichtlinie, Intune oder der Installation; {edition} bindet sie nicht ein, bisher eingebundene bleiben lesbar.",
                    "Für diesen Einsatz ist die Edition Standard nötig.");
            }

            // Counts the opposite side: lists, and each enabled automation, whose source is not
            // central. Each automation lands in exactly one of the two counts. Example: Teams
            // enabled by the user and two user lists gives 3.
            int managedList = cfg.Lists.Count(x => !on(x.Source));
            if (cfg.Teams.Enabled && !on(cfg.Teams.Sources.GetValueOrDefault("Enabled"))) { managedList++; }
            if (cfg.OneDrive.Enabled && !on(cfg.OneDrive.Sources.GetValueOrDefault("Enabled"))) { managedList++; }
            if (cfg.SiteSearch.Enabled && !on(cfg.SiteSearch.Sources.GetValueOrDefault("Enabled"))) { managedList++; }
            if (managedList > 0)
            {
                yield return new ReportItem(Light.Yellow, "Edition mit Automatiken",
                    $"{managedList} Automatik(en) eingeschaltet (Teams, OneDrive, Website-Suche, SharePoint-Listen); {edition} bindet sie nicht ein, bisher eingebundene bleiben lesbar, neue Teams, Websites und Listeneinträge kommen nicht hinzu.",
                    "Für diesen Einsatz ist die Edition Standard nötig.");
            }
        }
        if (!l.Has(Feature.UnlimitedDrives, now))
        {
            // Only drives the user created count; drives from policy or installation are excluded.
            // The edition's cap of 3 is written into both the condition and the text.
            int manual = env.Configuration().Drives.Count(d => !ConfigurationLoader.IsPolicy(d.Source) && d.Source != "Installation");
            if (manual > 3)
            {
                yield return new ReportItem(Light.Yellow, "Edition mit mehr Laufwerken als erlaubt",
                    $"{manual} selbst angelegte Laufwerke; {edition} bindet höchstens 3 ein, weitere bleiben lesbar, wenn sie schon eingebunden waren.",
                    "Für diesen Einsatz ist die Edition Standard nötig.");
            }
        }
    }

    /// <summary>
    /// Reports the user license, key problems, edition limits and named-user usage. Edition limits
    /// are added only when the license state could be read.
    /// </summary>
    internal static List<ReportItem> License(IReadinessEnvironment env)
    {
        var items = new List<ReportItem>();
        var lic = env.License();
        if (lic is null)
        {
            items.Add(new ReportItem(Light.Info, "Benutzerlizenz", "Nicht ermittelbar."));
        }
        else
        {
            // Valid and Pilot are green. Expired is yellow only when DaysLeft is 7 or less,
            // otherwise Info. Grace, Exceeded and WrongEdition are yellow, and every other status
            // is red.
            var light = lic.Status switch
            {
                LicenseStatus.Valid or LicenseStatus.Pilot => Light.Green,
                LicenseStatus.Expired => lic.DaysLeft is { } dl && dl <= 7 ? Light.Yellow : Light.Info,
                LicenseStatus.Grace or LicenseStatus.Exceeded or LicenseStatus.WrongEdition => Light.Yellow,
                _ => Light.Red
            };
            // Seat count and key problem are added only when present, each as its own sentence.
            var text = $"{lic.StatusText}. {lic.Message}"
                + (lic.Seats is { } s ? $" Lizenzierte Named User: {s}." : "")
                + (lic.KeyProblem is { } kp ? " " + kp : "");
            // The read-only prefix goes in front only for red states in which LicensePermissions
            // forbids new changes.
            if (light == Light.Red && !LicensePermissions.AllowsNewChanges(lic.Status))
            {
                text = "Nur lesen: Neue Änderungen sind gesperrt, bereits gespeicherte werden weiter hochgeladen. " + text;
            }
            items.Add(new ReportItem(light, "Benutzerlizenz", text,
                light == Light.Red ? "Lizenz von dorsaria.example per Gruppenrichtlinie „Lizenz“, Intune, bei der Installation (LICENSEFILE/LICENSEKEY) oder in der Konfigurations-App eintragen. Vorhandene Daten bleiben nutzbar, Uploads laufen weiter." :
                light == Light.Yellow ? "Lizenz rechtzeitig verlängern bzw. eintragen (LIZENZIERUNG.md)." : null));
            // A key problem also gets its own yellow item, unless the main item is already red.
            if (lic.KeyProblem is not null && light != Light.Red)
            {
                items.Add(new ReportItem(Light.Yellow, "Lizenzschlüssel", lic.KeyProblem, "Schlüssel bzw. Lizenzdatei prüfen (Richtlinie „Lizenz“)."));
            }
            items.AddRange(EditionLimits(env, lic));
        }
        // A null usage result means usage has never been determined. An item is then added that
        // tells how to determine it.
        var usage = env.LicenseUsage();
        if (usage is null)
        {
            items.Add(new ReportItem(Light.Info, "Lizenznutzung (Named User)",
                "Noch nicht ermittelt.", "Admin-Kit › Lizenznutzung bzw. „ctd-admin lizenznutzung“ (Entra-Anmeldeprotokolle der letzten 30 Tage)."));
        }
        else
        {
            // Age is computed against UTC. Exceeded takes precedence over staleness; usage older
            // than 35 days is Info, otherwise green. The date is shown in local time.
            var age = DateTime.UtcNow - usage.CreatedUtc;
            string base_ = $"{usage.DistinctUsers} Benutzer in {usage.Days} Tagen"
                + (usage.Seats is { } us ? $", lizenziert {us}" : "")
                + $" (ermittelt am {usage.CreatedUtc.ToLocalTime():dd.MM.yyyy}).";
            items.Add(usage.Exceeded
                ? new ReportItem(Light.Yellow, "Lizenznutzung (Named User)", "Mehr Benutzer als lizenziert: " + base_, "Lizenz erweitern. LorvaLin.Drive sperrt deswegen nichts.")
                : age > TimeSpan.FromDays(35)
                    ? new ReportItem(Light.Info, "Lizenznutzung (Named User)", "Veraltet: " + base_, "Lizenznutzung erneut ermitteln.")
                    : new ReportItem(Light.Green, "Lizenznutzung (Named User)", base_));
        }
        return items;
    }

    static List<ReportItem> Antivirus(IReadinessEnvironment env, MachineSettings m)
    {
        // Defender stores path exclusions as value names under this key, so names are read, not
        // data.
        var names = env.ValueNames(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths");
        // A path is covered when it starts with an expanded exclusion minus trailing backslashes,
        // using plain string comparison. A path also counts when both it and the exclusion contain
        // "LorvaLin". Example: exclusion D:\LorvaLinCache\ covers root D:\LorvaLinCache.
        static bool Covered(string path, IReadOnlyList<string> ex) => ex.Any(n =>
                       path.StartsWith(Environment.ExpandEnvironmentVariables(n).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                       || (n.Contains("LorvaLin", StringComparison.OrdinalIgnoreCase) && path.Contains("LorvaLin", StringComparison.OrdinalIgnoreCase)));
        // No exclusions and no Defender subkeys are read as Defender being absent. If Defender is
        // present but the list comes back empty, both paths are reported as missing, and the text
        // warns that the list may be unreadable without elevation.
        if (names.Count == 0 && env.SubKeys(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows Defender").Count == 0)
        {
            return [new ReportItem(Light.Yellow, "Ausnahmen für Cache und Journal", "Microsoft Defender nicht gefunden; anderer Virenscanner?", @"Ausnahmen für das Cache-Stammverzeichnis und %LOCALAPPDATA%\LorvaLin.Drive von Hand prüfen.")];
        }
        var root = Environment.ExpandEnvironmentVariables(m.CacheRoot);
        // The journal path is the product's data directory under the running user's
        // LocalApplicationData.
        var journal = StorageLayout.ProfileDataDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var missing = new[] { root, journal }.Where(p => !Covered(p, names)).ToList();
        return missing.Count == 0
            ? [new ReportItem(Light.Green, "Ausnahmen für Cache und Journal", "Microsoft Defender schließt Cache und Journal aus.")]
            : [new ReportItem(Light.Yellow, "Ausnahmen für Cache und Journal",
                "Ohne Ausnahme: " + string.Join(", ", missing) + " (Hinweis: die Liste ist nur für Administratoren lesbar; ohne erhöhte Rechte erscheint sie leer).",
                "Pfadausnahmen per Richtlinie setzen (Leistung beim Kopieren vieler Dateien; der Inhalt wird beim Öffnen der Originaldatei ohnehin geprüft).")];
    }

    /// <summary>
    /// On multi-user hosts, checks the workplace-join block, the login method, this account's
    /// registration and hybrid join, and adds a hint for finding host registrations in Entra. On
    /// any host, checks the Office tenant spread and migration guidance.
    /// </summary>
    static List<ReportItem> Login(IReadinessEnvironment env, MachineSettings m, ReadinessOptions o)
    {
        var items = new List<ReportItem>();
        // More than one interactive session also counts as multi-user, so multi-session client
        // Windows is covered.
        if (env.IsServer || env.IsSessionHost || env.InteractiveSessions > 1)
        {
            // Only DWORD 1 counts as blocked. A missing value or any other value is red.
            bool blocked = env.Value(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WorkplaceJoin", "BlockAADWorkplaceJoin") is int bj && bj == 1;
            items.Add(blocked
                ? new ReportItem(Light.Green, "BlockAADWorkplaceJoin", "Gesetzt (1).")
                : new ReportItem(Light.Red, "BlockAADWorkplaceJoin", "Nicht 1 auf einem Mehrbenutzer-Host.",
                    @"Vor dem Einsatz Pflicht: HKLM\SOFTWARE\Policies\Microsoft\Windows\WorkplaceJoin, BlockAADWorkplaceJoin (DWORD) = 1 per Gruppenrichtlinie (Registrierungseinstellung bzw. Musterrichtlinie „Terminalserver“)."));
            // Automatic and browser-only are green, and both take effect as browser-only. Any
            // other method is red.
            items.Add(m.LoginMethod is LoginMethod.Automatisch or LoginMethod.NurBrowser
                ? new ReportItem(Light.Green, "Anmeldemethode auf dem Mehrbenutzer-Host",
                    LoginMethodText.DisplayName(m.LoginMethod) + " – wirksam: Nur Browser.")
                : new ReportItem(Light.Red, "Anmeldemethode auf dem Mehrbenutzer-Host",
                    LoginMethodText.DisplayName(m.LoginMethod) + " eingestellt (wird ab 0.7.0 ignoriert, angemeldet wird im Browser).",
                    "Richtlinie „Anmeldemethode“ auf „Automatisch“ oder „Nur Browser“ stellen."));
            // The join state describes the account running the check, not other users of the host.
            var join = env.AadJoin();
            items.Add(join.Type == AadJoinType.Workplace
                ? new ReportItem(Light.Red, "Arbeitsplatzregistrierung (Benutzer, der den Check ausführt)", "Das Konto ist auf diesem Host in Entra ID registriert (WorkplaceJoined : YES).",
                    "Bereinigen nach ANMELDUNG-TERMINALSERVER.md (Konto trennen, Office-Lizenzordner leeren, dann Geräteobjekt in Entra löschen); andere Benutzer in ihrer Sitzung mit dsregcmd /status prüfen.")
                : new ReportItem(Light.Green, "Arbeitsplatzregistrierung (Benutzer, der den Check ausführt)",
                    "Keine (gilt nur für dieses Konto; dsregcmd über RMM als SYSTEM zeigt den Benutzerteil nicht)."));
            if (AadJoinRules.HybridJoinFailed(join))
            {
                items.Add(new ReportItem(Light.Yellow, "Hybrid Join des Hosts", "Domänenmitglied und für Hybrid Join eingerichtet, aber nicht in Entra ID eingebunden.",
                    "dsregcmd /status als Administrator bzw. Ereignisanzeige › User Device Registration prüfen."));
            }
            items.Add(new ReportItem(Light.Info, "Registrierungen von Sitzungshosts in Entra finden",
                "Entra Admin Center › Geräte › Alle Geräte: Filter Gerätename (Hostnamen) und Jointyp „Microsoft Entra registered“, OHNE Filter auf die letzte Aktivität (alte Registrierungen zeigen keine aktuelle Aktivität).",
                "Gefundene Objekte erst löschen, nachdem die Benutzer in ihrer Sitzung bereinigt sind (Reihenfolge in ANMELDUNG-TERMINALSERVER.md)."));
        }
        // Counts distinct Office tenant IDs in the current user's identity subkeys. Blank or
        // non-string values are ignored, and matching is case-insensitive. Example: three
        // identities across two tenants count as 2.
        int distinctOfficeTenants = env.SubKeys(RegistryHive.CurrentUser,
            @"Software\Microsoft\Office\16.0\Common\Identity\Identities")
            .Select(i => env.Value(RegistryHive.CurrentUser, @"Software\Microsoft\Office\16.0\Common\Identity\Identities\" + i, "TenantId") as string)
            .Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Several tenants are yellow only when the administrator flagged a tenant migration,
        // otherwise Info. One tenant or none is green.
        items.Add(distinctOfficeTenants > 1
            ? new ReportItem(o.TenantMigration ? Light.Yellow : Light.Info, "Office-Konten",
                $"In Office sind Konten aus {distinctOfficeTenants} Tenants angemeldet (Benutzer, der den Check ausführt).",
                "Während einer Tenant-Migration „Nur Browser“ verwenden und Office-Konten prüfen.")
            : new ReportItem(Light.Green, "Office-Konten", distinctOfficeTenants == 1 ? "Ein Tenant." : "Keine Office-Konten gefunden."));
        if (o.TenantMigration)
        {
            items.Add(new ReportItem(Light.Info, "Tenant-Migration", "Anmeldemethode „Nur Browser“ empfohlen.",
                "Richtlinie „Anmeldemethode: Nur Browser“; Musterrichtlinie „Tenant-Migration“ im Admin-Kit."));
        }
        return items;
    }


    /// <summary>
    /// Counts registered Explorer overlay handlers against the 15 slots Windows uses. More than 3
    /// free is green, otherwise Info. Example: 13 entries leave 2 free, so Info; 20 entries clamp
    /// to 0.
    /// </summary>
    static List<ReportItem> Overlays(IReadinessEnvironment env)
    {
        const int WindowsLimit = 15;
        var key = env.SubKeys(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers").Count;
        int free = Math.Max(0, WindowsLimit - key);
        return [new ReportItem(free > 3 ? Light.Green : Light.Info, "Freie Overlay-Plätze (Statussymbole ab 60.1)",
            $"{key} Overlay-Einträge, Windows nutzt die ersten 15: {free} frei.",
            free > 3 ? null : "Für Statussymbole in 60.1 vorbereiten: nicht benötigte Overlays (z. B. alter Synchronisationsprogramme) entfernen.")];
    }
}
