/*
 * Builds a stress-test report from a run context, a verification result and per-minute metric
 * samples, and writes it as Markdown and HTML into the run's report folder. Write first gathers a
 * header table of label/value pairs, a per-operation count table and a set of titled finding
 * lists. It then renders that same data once per format, so both files carry the same content.
 * Environment rows come from helpers that read the running agent's file version and the Windows
 * registry. The HTML adds an SVG chart of agent memory and handles, and OpNames supplies the
 * German operation labels.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;

namespace LorvaLin.Drive.Stresstest;

internal static class Report
{
    /// <summary>
    /// Used only for the operation total and the backlog column. The other N0 formats in Write
    /// follow the current thread culture.
    /// </summary>
    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Liest die Version des laufenden Agenten aus seiner Datei.</summary>
    public static string LorvaLinVersion()
    {
        try
        {
            // FindAgent may yield null. When it does, or when MainModule is unavailable, the path
            // falls back to the default install location under Program Files.
            using var agent = Metrics.FindAgent();
            var path = agent?.MainModule?.FileName ??
                       Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                           "LorvaLin.Drive", "LorvaLin.Drive.Agent.exe");
            // Returns "nicht installiert" when no file exists at the chosen path, and "?" when the
            // file carries no ProductVersion.
            return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "?" : "nicht installiert";
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Reading MainModule of another process can raise these two exceptions, for example
            // when the process has exited or access is denied. Any other exception propagates to
            // the caller.
            return "?";
        }
    }

    public static string WindowsVersion()
    {
        // If the key cannot be opened, each value interpolates as empty and the text degrades to
        // something like "  (Build , )" rather than throwing.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return $"{key?.GetValue("ProductName")} {key?.GetValue("DisplayVersion")} (Build {key?.GetValue("CurrentBuild")}, {key?.GetValue("InstallationType")})";
    }

    public static bool IsRds()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // Any installation type starting with "Server" counts as RDS, as does an EditionID of
        // ServerRdsh, compared case-insensitively.
        return (key?.GetValue("InstallationType") as string ?? "").StartsWith("Server", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key?.GetValue("EditionID") as string, "ServerRdsh", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Schreibt den Bericht als Markdown und HTML; gibt beide Pfade zurück.</summary>
    public static (string md, string html) Write(RunContext run, VerifyResult v,
        IReadOnlyList<MetricSample> samples)
    {
        var o = run.Options;
        var verdict = v.Ampel(run);
        // While the run has no end time yet, the duration is measured up to the current moment.
        var dauer = (run.EndedUtc ?? DateTime.UtcNow) - run.StartedUtc;
        var kopf = new List<(string, string)>
        {
            ("Ampel", verdict), ("Lauf-ID", run.RunId),
            ("Startwert (Seed)", o.Seed.ToString(CultureInfo.InvariantCulture)),
            ("Profil", o.Profile.ToString().ToLowerInvariant() + (o.Word ? ", --word" : "") +
                       (o.Disruptions ? ", --stoerungen" : "") + (o.Parallel > 1 ? $", --parallel {o.Parallel}" : "")),
        };
        kopf.Add(("Ziel", o.IsDryRun ? "Trockenlauf: " + o.DryRunFolder : o.Drive + " = " + o.TargetUrl));
        // A rate or tempo of zero or less is shown as unthrottled. The rate is printed without
        // decimals.
        kopf.Add(("Drosselung", (o.EffectiveDataRate > 0 ? $"{o.EffectiveDataRate:0} MB/min" : "keine Datenrate") +
            ", " + (o.EffectiveTempo > 0 ? $"{o.EffectiveTempo} Vorgänge/min je Faden" : "unbegrenzt")));
        kopf.Add(("Dauer (Last)", $"{dauer:hh\\:mm\\:ss} (vorgegeben {o.Duration})"));
        kopf.Add(("Warten auf Übertragung", v.Skipped ? "–" :
            $"{v.QueueWaited:hh\\:mm\\:ss}" + (v.QueueTimeout ? " – ZEITÜBERSCHREITUNG" : "")));
        kopf.Add(("LorvaLin.Drive", o.IsDryRun ? "– (Trockenlauf)" : LorvaLinVersion()));
        kopf.Add(("Windows", WindowsVersion()));
        kopf.Add(("RDS/Sitzungshost", IsRds() ? "ja" : "nein"));
        kopf.Add(("Vorgänge", run.Counts.Values.Sum().ToString("N0", De)));
        // Interlocked.Read gives an atomic 64-bit read of the counter. Dividing by 1048576
        // converts bytes to MiB, so 3,145,728 bytes shows as "3.0 MB" (in current-culture
        // formatting).
        kopf.Add(("Geschriebene Daten", $"{Interlocked.Read(ref run.BytesWritten)/1048576.0:N1} MB"));
        kopf.Add(("Soll: Dateien / Ordner / dürfen nicht existieren / unbestimmt",
            $"{run.State.Files.Count:N0} / {run.State.Folders.Count:N0} / {run.State.MustNotExist.Count:N0} / {run.State.Undetermined.Count:N0}"));
        kopf.Add(("Gegenprobe", v.Skipped ? "nicht ausgeführt" :
            $"{v.Ok:N0} gleich, {v.PropertiesOnly:N0} nur Eigenschaften durch SharePoint ergänzt, {v.RemoteCount:N0} Elemente in der Ziel-Ansicht"));

        // Each entry holds a title, a hint and the item lines. The ROT/GELB tags in the hints are
        // only labels; the actual verdict comes from v.Ampel. The run collections are copied with
        // ToList, and errors and disruptions are sorted by time before formatting.
        var listen = new List<(string Titel, string Hinweis, IReadOnlyList<string> Zeilen)>
        {
            ("Fehlend", "Soll-Datei bzw. -Ordner nicht in SharePoint (ROT)", v.Missing),
            ("Abweichend", "Größe bzw. Prüfsumme anders als erwartet (ROT)", v.Different),
            ("Nicht gelöscht", "Gelöschte, umbenannte oder Temp-Pfade noch in SharePoint (ROT)", v.NotDeleted),
            ("Unbestimmt abweichend", "Nach abgebrochenem Vorgang weicht SharePoint vom lokalen Stand ab (ROT)", v.UndeterminedMismatch),
            ("Lokal abweichend gelesen", "Beim Lesen über das Laufwerk anderer Inhalt als geschrieben (ROT)", run.LocalMismatches.ToList()),
            ("Unerwartete Konfliktkopien", "(ROT)", v.UnexpectedConflictCopies),
            ("Erwartete Konfliktkopien", "Zwei Schreiber auf dieselbe Datei (GELB)", v.ExpectedConflictCopies),
            ("Sonstiges Unerwartetes", "Temp-, Sperr- oder fremde Dateien in SharePoint (GELB)", v.UnexpectedOther),
            ("Office-Hänger", "(GELB)", run.OfficeHangs.ToList()),
            ("Unerwartete Fehler bei Vorgängen",
                "außerhalb von Störungsfenstern (GELB)",
                run.UnexpectedErrors.OrderBy(e => e.Zeit)
                    .Select(e => $"{e.Zeit.ToLocalTime():HH:mm:ss} {e.Vorgang} {e.Pfad}: {e.Fehler}").ToList()),
            ("Sicherungsordner", "Einträge aus diesem Lauf", v.Backups),
            ("Von SharePoint angenommene Testnamen", "„_vti_“-Namen, die SharePoint nicht abgelehnt hat (nur Hinweis)", v.RejectedAccepted),
            ("Störungen", "", run.Disruptions.OrderBy(d => d.Item1)
                .Select(d => $"{d.Item1.ToLocalTime():HH:mm:ss}–{d.Item2.ToLocalTime():HH:mm:ss} {d.Item3}").ToList()),
            ("Hinweise", "", run.Notes.OrderBy(n => n).ToList()),
        };

        // Rows follow OpType declaration order and include only types present in Counts. A type
        // with no recorded errors shows 0.
        var vorgaenge = Enum.GetValues<OpType>().Where(t => run.Counts.ContainsKey(t))
            .Select(t => (OpNames.Of(t), run.Counts[t], run.ErrorCounts.GetValueOrDefault(t))).ToList();

        // --- Markdown ---
        var md = new StringBuilder();
        md.AppendLine($"# Stresstest-Bericht {run.RunId}").AppendLine();
        md.AppendLine("| Angabe | Wert |").AppendLine("|---|---|");
        // Only the verdict row is set in bold.
        foreach (var (n, w) in kopf) md.AppendLine($"| {n} | {(n == "Ampel" ? $"**{w}**" : w)} |");
        md.AppendLine().AppendLine("## Vorgänge").AppendLine()
          .AppendLine("| Vorgang | Anzahl | davon Fehler |").AppendLine("|---|---:|---:|");
        foreach (var (n, c, f) in vorgaenge) md.AppendLine($"| {n} | {c:N0} | {f:N0} |");
        foreach (var (titel, hint, zeilen) in listen)
        {
            md.AppendLine().AppendLine($"## {titel} ({zeilen.Count})");
            if (hint.Length > 0) md.AppendLine().AppendLine(hint);
            md.AppendLine();
            if (zeilen.Count == 0) md.AppendLine("keine");
            // At most 500 items are listed, with pipes escaped by a backslash. For 730 items the
            // output is 500 bullets followed by "… und 230 weitere".
            foreach (var i in zeilen.Take(500)) md.AppendLine($"- {i.Replace("|", "\\|", StringComparison.Ordinal)}");
            if (zeilen.Count > 500) md.AppendLine($"- … und {zeilen.Count - 500} weitere");
        }
        md.AppendLine().AppendLine("## Verlauf (alle 60 s)").AppendLine()
          .AppendLine("| Zeit | Vorgänge/min | Fehler/min | Agent Private MB | Handles | Threads | CPU % | Rückstau |")
          .AppendLine("|---|---:|---:|---:|---:|---:|---:|---:|");
        foreach (var s in samples)
            md.AppendLine($"| {s.Zeit.ToLocalTime():HH:mm} | {s.OpsMin:N0} | {s.FehlerMin:N1} | {s.AgentPrivateMb:N0} | " +
                          $"{s.AgentHandles:N0} | {s.AgentThreads} | {s.AgentCpu:N1} | {s.BacklogItems?.ToString("N0", De) ?? "–"} |");

        // --- HTML ---
        string ampelFarbe = verdict == "GRÜN" ? "#1e8e3e" : verdict == "GELB" ? "#c58a00" : "#c5221f";
        var html = new StringBuilder();
        // The verdict colour is green for "GRÜN", amber for "GELB" and red for any other verdict
        // string.
        html.Append("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Stresstest ")
            .Append(WebUtility.HtmlEncode(run.RunId)).Append("</title><style>")
            .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222}table{border-collapse:collapse;margin:8px 0}td,th{border:1px solid #ccc;padding:4px 8px;text-align:left}")
            .Append(".ampel{display:inline-block;padding:6px 16px;color:#fff;font-weight:bold;border-radius:4px;background:").Append(ampelFarbe)
            .Append("}footer{margin-top:32px;color:#666;font-size:12px}</style></head><body>");
        // The run ID is HTML-encoded here and in the title, while the verdict string is appended
        // as is.
        html.Append("<h1>Stresstest-Bericht ").Append(WebUtility.HtmlEncode(run.RunId))
            .Append(" <span class=\"ampel\">").Append(verdict).Append("</span></h1><table>");
        foreach (var (n, w) in kopf)
            html.Append("<tr><th>").Append(WebUtility.HtmlEncode(n)).Append("</th><td>").Append(WebUtility.HtmlEncode(w)).Append("</td></tr>");
        html.Append("</table><h2>Vorgänge</h2><table><tr><th>Vorgang</th><th>Anzahl</th><th>davon Fehler</th></tr>");
        foreach (var (n, c, f) in vorgaenge)
            html.Append($"<tr><td>{n}</td><td>{c:N0}</td><td>{f:N0}</td></tr>");
        html.Append("</table>");
        foreach (var (titel, hint, zeilen) in listen)
        {
            html.Append("<h2>").Append(WebUtility.HtmlEncode(titel)).Append($" ({zeilen.Count})</h2>");
            if (hint.Length > 0) html.Append("<p>").Append(WebUtility.HtmlEncode(hint)).Append("</p>");
            // HTML lists are also cut at 500 items but get no remainder line. The heading still
            // shows the full count.
            html.Append(zeilen.Count == 0 ? "<p>keine</p>" :
                "<ul>" + string.Concat(zeilen.Take(500).Select(i => "<li>" + WebUtility.HtmlEncode(i) + "</li>")) + "</ul>");
        }
        html.Append("<h2>Verlauf Agent: Private Bytes (MB, blau) und Handles (orange)</h2>").Append(Svg(samples));
        html.Append("<footer>LorvaLin.Drive Stresstest · dorsaria.de</footer></body></html>");

        string mdPfad = Path.Combine(run.ReportDir, "bericht-" + run.RunId + ".md");
        string htmlPfad = Path.Combine(run.ReportDir, "bericht-" + run.RunId + ".html");
        // UTF8Encoding(false) writes the files without a byte order mark. Existing reports with
        // the same run ID are overwritten, and the report folder must already exist.
        var utf8 = new UTF8Encoding(false);
        File.WriteAllText(mdPfad, md.ToString(), utf8);
        File.WriteAllText(htmlPfad, html.ToString(), utf8);
        return (mdPfad, htmlPfad);
    }

    static string Svg(IReadOnlyList<MetricSample> samples)
    {
        // At least two samples are required, because the x spacing divides by Count - 1.
        if (samples.Count < 2) return "<p>zu wenige Messpunkte</p>";
        // Math.Max(1, …) keeps the divisor positive when every sample is zero.
        double maxMb = Math.Max(1, samples.Max(s => s.AgentPrivateMb));
        int maxHandles = Math.Max(1, samples.Max(s => s.AgentHandles));
        // x runs evenly from 10 to 790, and y maps 0 to 230 and the maximum to 10, since SVG y
        // grows downward. With three samples, x = 10, 400 and 790, and a value at half the maximum
        // lands at y = 120. Invariant culture keeps decimal points from turning into commas.
        string Linie(Func<MetricSample, double> wert, double max) => string.Join(' ', samples.Select((s, i) =>
            (i * 780.0 / (samples.Count - 1) + 10).ToString("0.0", CultureInfo.InvariantCulture) + "," +
            (230 - wert(s) / max * 220).ToString("0.0", CultureInfo.InvariantCulture)));
        // Each line is scaled to its own maximum, so the two curves share no common axis. The
        // label states both maxima.
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{800}\" height=\"{240}\" style=\"border:1px solid #ccc\">" +
            $"<polyline fill=\"none\" stroke=\"#1a73e8\" stroke-width=\"2\" points=\"{Linie(s => s.AgentPrivateMb, maxMb)}\"/>" +
            $"<polyline fill=\"none\" stroke=\"#e8710a\" stroke-width=\"2\" points=\"{Linie(s => s.AgentHandles, maxHandles)}\"/>" +
            $"<text x=\"12\" y=\"16\" font-size=\"12\">max. {maxMb:0} MB / {maxHandles} Handles</text></svg>";
    }
}

internal static class OpNames
{
    /// <summary>
    /// Enum values without a German label fall back to their enum member name.
    /// </summary>
    public static string Of(OpType t) => t switch
    {
        OpType.Create => "Anlegen",
        OpType.Overwrite => "Überschreiben",
        OpType.Append => "Anhängen",
        OpType.ModifyMiddle => "Ändern mittendrin",
        OpType.CopyWithin => "Kopieren innerhalb",
        OpType.CopyFromLocal => "Kopieren von C:",
        OpType.RenameFolder => "Ordner umbenennen",
        OpType.MoveFolder => "Ordner verschieben",
        OpType.DeleteFolder => "Ordner löschen",
        OpType.Rename => "Umbenennen",
        OpType.Move => "Verschieben",
        OpType.Delete => "Löschen",
        OpType.ThousandFiles => "1.000 Dateien am Stück",
        OpType.DeepPaths => "Tiefe Pfade",
        OpType.InvalidName => "Ungültige Namen",
        OpType.WordPattern => "Word-Speichermuster",
        OpType.ExcelPattern => "Excel-Speichermuster",
        OpType.ReadVerify => "Lesen und prüfen",
        OpType.ExclusiveLock => "Sperre (FileShare.None)",
        OpType.WordCom => "Word (COM)",
        OpType.ExcelCom => "Excel (COM)",
        OpType.TwoWriters => "Zwei Schreiber",
        _ => t.ToString()
    };
}
