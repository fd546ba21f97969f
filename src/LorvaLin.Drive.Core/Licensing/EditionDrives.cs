/*
 * Decides, for each configured drive, how the current licence edition lets it be mounted, and
 * turns those decisions and missing rights into display texts. Plan walks the drives once and
 * sorts each into a fixed outcome or the counted pool. When unlimited drives are not licensed, it
 * keeps at most ExpressMaxDrives of the pool, taking the device's saved choice first and then the
 * pool's order. The text helpers read the same feature checks or the reason and mount values that
 * Plan produces.
 */
namespace LorvaLin.Drive.Core.Licensing;

/// <summary>Gerät auf der sichtbaren Oberfläche (Fenster und Laufwerkschreiber) mit dem Editions-Stand.</summary>
public static class EditionDrives
{
    /// <summary>
    /// True as soon as any one of the three full-edition rights is missing at now, so holding only
    /// two still counts as restricted.
    /// </summary>
    public static bool Restricted(LicenseState state, DateTimeOffset now) =>
        !state.Has(Feature.UnlimitedDrives, now) || !state.Has(Feature.CentralDriveAssignment, now) || !state.Has(Feature.MultiUserHost, now);

    /// <summary>Laufwerks-Stand nach der strengsten wirkenden Einschränkung (fünfter Nachtrag, Abschnitte 3 bis 6).</summary>
    /// <param name="state">Lizenzstand.</param>
    /// <param name="now">Zeitpunkt der Beurteilung.</param>
    /// <param name="sharedHostOs">Das Betriebssystem des Gerätes trägt mehrere gleichzeitige Windows-Sitzungen (Windows Server oder Multisession-Enterprise).</param>
    /// <param name="usedBefore">Kennungen, die auf diesem Gerät schon einmal in <c>lorvalin.json</c> gestanden haben: Was zugewiesen war, bleibt lesbar, auch ohne Neuerteilung.</param>
    /// <param name="writableChoice">Vom Endgerät gewählte Auszeichnungen aus der Verwaltungssicht (in der Reihenfolge der Auswahl, Schlüssel der Gerätedatei).</param>
    public static IReadOnlyList<EditionDriveDecision> Plan(
        IReadOnlyList<EditionDrive> drives,
        LicenseState state,
        DateTimeOffset now,
        bool sharedHostOs,
        IReadOnlySet<string> usedBefore,
        IReadOnlyList<string> writableChoice)
    {
        // A withheld drive stays read-only if its identity is in usedBefore and otherwise is not
        // mounted; the lookup follows the comparer of the set that was passed in.
        EditionMount Shown(EditionDrive d) => usedBefore.Contains(d.Identity) ? EditionMount.ReadOnly : EditionMount.NotMounted;

        bool central = state.Has(Feature.CentralDriveAssignment, now);
        bool multiUser = state.Has(Feature.MultiUserHost, now);
        bool unlimited = state.Has(Feature.UnlimitedDrives, now);

        var decisions = new EditionDriveDecision[drives.Count];
        var counted = new List<int>();
        for (int i = 0; i < drives.Count; i++)
        {
            EditionDrive d = drives[i];
            // Blocked drives keep their current state and never enter the counted pool, so they
            // take no place under the drive cap.
            if (d.Blocked) { decisions[i] = new EditionDriveDecision(d, EditionMount.Unchanged, EditionDriveReason.None); continue; }
            // The order of these checks sets the reason: without central assignment a Central
            // drive gets Policy even if its kind is not "Bibliothek".
            if (!central && d.Central) { decisions[i] = new EditionDriveDecision(d, Shown(d), EditionDriveReason.Policy); continue; }
            // Without central assignment, only kind "Bibliothek" (a fixed library) passes; every
            // other kind is reported as Automatic.
            if (!central && d.Kind != "Bibliothek") { decisions[i] = new EditionDriveDecision(d, Shown(d), EditionDriveReason.Automatic); continue; }
            // Only drives that passed the central checks reach this step; on a shared host without
            // MultiUserHost they become read-only whether or not they were used before.
            if (!multiUser && sharedHostOs) { decisions[i] = new EditionDriveDecision(d, EditionMount.ReadOnly, EditionDriveReason.MultiUserHost); continue; }
            counted.Add(i);
        }

        // With unlimited drives, every counted drive is kept.
        var keep = new HashSet<int>(counted);
        if (!unlimited)
        {
            var chosen = new List<int>();
            foreach (string identity in writableChoice)
            {
                // -1 marks an identity that matches no counted drive, for example one already
                // withheld above; such choices are skipped. Matching ignores case.
                int index = counted.FirstOrDefault(i => string.Equals(drives[i].Identity, identity, StringComparison.OrdinalIgnoreCase), -1);
                if (index >= 0 && !chosen.Contains(index) && chosen.Count < LicenseEditions.ExpressMaxDrives)
                    chosen.Add(index);
            }
            // Auswahl alt oder leer: die ersten am Platz stehenden Kandidaten.
            foreach (int index in counted)
                if (chosen.Count < LicenseEditions.ExpressMaxDrives && !chosen.Contains(index))
                    chosen.Add(index);
            // Example: counted indices [0,2,4,5] and choices matching 5 and 0 give [5,0]; the fill
            // loop adds 2, and drive 4 then gets reason Count.
            keep = [.. chosen];
        }

        // Every index is now filled, either in the first loop or here, so no decision stays null.
        foreach (int index in counted)
            decisions[index] = keep.Contains(index)
                ? new EditionDriveDecision(drives[index], EditionMount.Unchanged, EditionDriveReason.None)
                : new EditionDriveDecision(drives[index], Shown(drives[index]), EditionDriveReason.Count);

        // One decision per input drive, in input order.
        return decisions.Select(r => r).ToList();
    }

    /// <summary>Anzeigename der Einschränkung, oder <c>null</c> ohne Einschränkung.</summary>
    public static string? LimitedEditionName(LicenseState state, DateTimeOffset now) =>
        Restricted(state, now) ? LicenseEditions.DisplayName(state.Edition) : null;

    /// <summary>Was die Einschränkung genau bedeutet, als lesbare Sätze.</summary>
    public static string LimitsText(LicenseState state, DateTimeOffset now)
    {
        // Each missing right adds one clause.
        var parts = new List<string>();
        if (!state.Has(Feature.UnlimitedDrives, now))
            parts.Add($"höchstens {LicenseEditions.ExpressMaxDrives} selbst angelegte Laufwerke (lesend oder schreibend)");
        if (!state.Has(Feature.CentralDriveAssignment, now))
            parts.Add("nur fest per URL zugewiesene Bibliotheken (auch das eigene OneDrive als URL); Teams-Automatik, OneDrive-Automatik, Website-Suche, SharePoint-Listen und Laufwerke aus Gruppenrichtlinie, Intune oder Installation werden nicht eingebunden");
        if (!state.Has(Feature.MultiUserHost, now))
            parts.Add("auf Mehrbenutzer-Hosts (Terminalserver, Windows Enterprise für mehrere Sitzungen) nur lesend");
        // With all rights held the result is the empty string, not the closing sentence alone.
        return parts.Count == 0 ? "" : string.Join("; ", parts) + ". Was schon einmal eingebunden war, bleibt lesbar; ungesendete Änderungen werden immer hochgeladen.";
    }

    /// <summary>Kurztext „N von 3 Laufwerken belegt“ für die Fensterkopfzeile.</summary>
    public static string Summary(IReadOnlyList<EditionDriveDecision> plan) =>
        $"{plan.Count(p => p.Counted)} von {LicenseEditions.ExpressMaxDrives} Laufwerken belegt";

    /// <summary>
    /// The edition name is placed into the text as given.
    /// </summary>
    public static string EntriesWithheldText(string edition) =>
        $"In {edition} werden neue Teams, Websites und Listeneinträge nicht eingebunden; bisherige bleiben lesbar.";

    /// <summary>
    /// Count, Automatic and Policy pick the not-mounted wording for NotMounted and the read-only
    /// wording for any other mount; None and any other reason give null.
    /// </summary>
    public static string? ReasonText(EditionDriveReason reason, EditionMount mount) => reason switch
    {
        EditionDriveReason.Count => mount == EditionMount.NotMounted
            ? $"In Express sind höchstens {LicenseEditions.ExpressMaxDrives} Laufwerke möglich. Welche, legen Sie in der Konfigurations-App auf der Seite „Lizenz“ fest."
            : $"In Express sind höchstens {LicenseEditions.ExpressMaxDrives} Laufwerke möglich; dieses bleibt nur lesbar. Welche, legen Sie in der Konfigurations-App auf der Seite „Lizenz“ fest.",
        EditionDriveReason.Automatic => mount == EditionMount.NotMounted
            ? "In Express werden automatisch ermittelte Laufwerke (Teams-Automatik, OneDrive-Automatik, Website-Suche, SharePoint-Listen) nicht eingebunden."
            : "In Express sind automatisch ermittelte Laufwerke nur lesbar; neue Teams, Websites und Listeneinträge kommen nicht hinzu.",
        EditionDriveReason.Policy => mount == EditionMount.NotMounted
            ? "In Express werden Laufwerke aus einer Gruppenrichtlinie, Intune oder der Installation nicht eingebunden."
            : "In Express sind Laufwerke aus einer Gruppenrichtlinie, Intune oder der Installation nur lesbar.",
        EditionDriveReason.MultiUserHost =>
            "Auf Mehrbenutzer-Hosts (Terminalserver, Windows Enterprise für mehrere Sitzungen) läuft Express nur lesend.",
        _ => null
    };

    /// <summary>
    /// Short reason label; reasons without one give the empty string, not null.
    /// </summary>
    public static string ReasonName(EditionDriveReason reason) => reason switch
    {
        EditionDriveReason.Count => "Anzahl",
        EditionDriveReason.Automatic => "Quelle",
        EditionDriveReason.Policy => "Richtlinie",
        EditionDriveReason.MultiUserHost => "Mehrbenutzer-Host",
        _ => ""
    };
}
