/*
 * Compares a stress-test run's expected end state with the remote SharePoint listing and sorts
 * every deviation into the lists of a VerifyResult. RunAsync can first wait until the agent's
 * write backlog has stayed empty, or, when no counter value is available, until a quick comparison
 * finds no deviations. After that it lists the remote side again, runs the full comparison and
 * collects backup files. CompareAsync goes through confirmed files, confirmed folders, paths that
 * must not exist, undetermined subtrees checked against the local tree, and finally remote entries
 * nothing expected. FindBackups gathers backup roots from the agent's status pipe, a fixed
 * per-user path and policy registry values.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LorvaLin.Drive.Stresstest;

/// <summary>Abgleich erwarteter Endzustand ↔ SharePoint (per Graph), getrennt nach Bestätigten,
/// Unvollständigen und Ungeklärten Teststrukturen – mit Wartephase auf die leere Agent-Warteschlange.</summary>
internal static class Verifier
{
    /// <summary>
    /// QueueWaited is set even when waitForQueue is false, in which case it is close to zero;
    /// QueueTimeout is only set when the deadline passed during waiting.
    /// </summary>
    public static async Task<VerifyResult> RunAsync(RunContext run, ITargetView view, bool waitForQueue, CancellationToken ct)
    {
        var result = new VerifyResult();
        run.State.Normalize();
        var started = DateTime.UtcNow;

        if (waitForQueue)
        {
            // The deadline is measured from the start of RunAsync, so the whole wait is capped by
            // Options.QueueWait.
            var deadline = started.Add(run.Options.QueueWait);
            var counters = Metrics.CountersAvailable();
            DateTime? zeroSince = null;
            while (true)
            {
                if (counters)
                {
                    // A null reading does not end the loop; that iteration falls through to the
                    // Graph probe, and the next iteration tries the counter again.
                    var backlog = Metrics.ReadTotal("Write Backlog Items");
                    if (backlog != null)
                    {
                        Console.WriteLine($"Warten auf leere Warteschlange: {backlog:0} Einträge …");
                        if (backlog == 0)
                        {
                            // Abschaltphase: 20 Sekunden durchgehend leer → fertig
                            zeroSince ??= DateTime.UtcNow;
                            // Readings come every 10 seconds, so the backlog must read zero at
                            // roughly t, t+10, t+20 and t+30 before the strict comparison exceeds
                            // 20 seconds; any non-zero reading resets zeroSince.
                            if (DateTime.UtcNow - zeroSince > TimeSpan.FromSeconds(20)) break;
                        }
                        else zeroSince = null;
                        // The empty-queue exit is checked before the deadline, so a queue that has
                        // just finished its quiet period ends without a timeout.
                        if (DateTime.UtcNow > deadline) { result.QueueTimeout = true; break; }
                        await Task.Delay(TimeSpan.FromSeconds(10), ct);
                        continue;
                    }
                }
                // Fallback ohne Zähler: Graph direkt abfragen
                var probe = new VerifyResult();
                await CompareAsync(run, view, probe, await view.ListAsync(ct), quick: true, ct);
                // Conflict copies, rejected names and unexpected entries do not count as remaining
                // deviations.
                var remaining = probe.Missing.Count + probe.Different.Count + probe.NotDeleted.Count + probe.UndeterminedMismatch.Count;
                Console.WriteLine($"Warten auf SharePoint: noch {remaining} Abweichung(en) …");
                if (remaining == 0) break;
                if (DateTime.UtcNow > deadline) { result.QueueTimeout = true; break; }
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
        }
        result.QueueWaited = DateTime.UtcNow - started;

        // A fresh listing is taken because the probe listings may be stale by now.
        var remote = await view.ListAsync(ct);
        await CompareAsync(run, view, result, remote, quick: false, ct);
        result.Backups.AddRange(FindBackups(run));
        return result;
    }

    /// <summary>
    /// True when the path equals an undetermined entry (case-insensitive) or lies below one, so
    /// such paths are left to the undetermined pass.
    /// </summary>
    private static bool UnderUndetermined(RunContext run, string path)
        => run.State.Undetermined.Any(u => string.Equals(u, path, StringComparison.OrdinalIgnoreCase) || ExpectedState.IsUnder(path, u));

    /// <summary>quick=true: nur Anzahl/fehlende/falsche Pfade (für die Wartephase, ohne Fehlermeldungen zu sammeln).</summary>
    internal static async Task CompareAsync(RunContext run, ITargetView view, VerifyResult result, Dictionary<string, TargetEntry> remote, bool quick, CancellationToken ct)
    {
        var state = run.State;
        result.RemoteCount = remote.Count;
        string tempDir = Path.Combine(run.WorkDir, "vergleich");
        Directory.CreateDirectory(tempDir);

        // Bestätigte Dateien
        foreach (var (path, expected) in state.Files.ToList())
        {
            // A folder with the expected file's path counts as missing.
            if (!remote.TryGetValue(path, out var entry) || entry.IsFolder)
            {
                result.Missing.Add(path + " (erwartet " + expected.Size.ToString("N0") + " Bytes)");
                continue;
            }
            // Both the hash (ordinal, case-sensitive) and the size must match.
            bool hashOk = string.Equals(entry.QuickXor, expected.QuickXor, StringComparison.Ordinal) && entry.Size == expected.Size;
            if (hashOk) { result.Ok++; continue; }

            // Office-Datei: eigenmächtige inhaltsgleiche Eigenschaftenkorrektur toleriert
            if (expected.OpenXml && expected.Shadow != null && File.Exists(expected.Shadow) && !quick)
            {
                string copy = Path.Combine(tempDir, Guid.NewGuid().ToString("N"));
                try
                {
                    await view.DownloadAsync(entry, copy, ct);
                    if (ContentCompare.OpenXmlEquivalent(expected.Shadow, copy)) { result.PropertiesOnly++; continue; }
                }
                finally
                {
                    // The temporary copy is removed even when the download or comparison throws;
                    // an IOException on delete is ignored so it cannot abort verification.
                    try { File.Delete(copy); }
                    catch (IOException) { }
                }
            }
            // In quick mode an Office file whose size differs is passed over, while one with equal
            // size but another hash is reported as different.
            if (expected.OpenXml && quick && entry.Size != expected.Size) continue; // grobe Prüfung
            result.Different.Add($"{path}: SharePoint {entry.Size:N0} Bytes / {entry.QuickXor ?? "ohne Hash"}, erwartet {expected.Size:N0} Bytes / {expected.QuickXor}");
        }

        // Bestätigte Ordner
        foreach (var folder in state.Folders.ToList())
        {
            // The empty root path is skipped.
            if (folder.Length == 0 || UnderUndetermined(run, folder)) continue;
            if (!remote.TryGetValue(folder, out var entry) || !entry.IsFolder)
                result.Missing.Add(folder + " (Ordner)");
        }

        // Bestätigt gelöscht / als Aufräumziel bestätigt
        foreach (var path in state.MustNotExist.ToList())
        {
            if (UnderUndetermined(run, path)) continue;
            // Any remote entry at that path, file or folder, counts as not deleted.
            if (remote.ContainsKey(path)) result.NotDeleted.Add(path);
        }

        // Unvollständig: lokaler Baum ↔ SharePoint (abwärts; dort vorhandenes lokal Fehlendes nur in die Ungeklärten-Liste)
        foreach (var rel in state.Undetermined.ToList())
        {
            string local = run.Full(rel);
            if (Directory.Exists(local))
            {
                // Paths are made relative to RunRoot so they can be used as keys into the remote
                // dictionary.
                var localFiles = Directory.EnumerateFiles(local, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(run.RunRoot, f)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var f in localFiles) CompareWithLocal(run, remote, f, result);
                // Remote files below the subtree that are absent locally are reported unless they
                // are conflict copies of an allowed original.
                foreach (var r in remote.Values.Where(v => !v.IsFolder && ExpectedState.IsUnder(v.RelativePath, rel) && !localFiles.Contains(v.RelativePath)))
                    if (!IsConflictCopyOf(r.RelativePath, state))
                        result.UndeterminedMismatch.Add(r.RelativePath + ": in SharePoint, lokal nicht vorhanden");
            }
            else if (File.Exists(local)) CompareWithLocal(run, remote, rel, result);
            else if (remote.TryGetValue(rel, out var e) && !e.IsFolder) result.UndeterminedMismatch.Add(rel + ": in SharePoint, lokal nicht vorhanden");
        }

        // SharePoint-Ist-Menge: was dort liegt, ohne erwartet zu sein
        foreach (var entry in remote.Values)
        {
            string p = entry.RelativePath;
            // Entries already handled by one of the earlier passes are skipped here.
            if (state.Files.ContainsKey(p) || state.Folders.Contains(p) || state.MustNotExist.Contains(p) || UnderUndetermined(run, p)) continue;
            if (state.Rejected.Contains(p)) { result.RejectedAccepted.Add(p); continue; } // von SharePoint sauber abgelehnt
            string name = Path.GetFileName(p);
            // This test has no leading space, unlike IsConflictCopyOf, so a name containing
            // "(Konflikt" without a space before it ends up as an unexpected conflict copy.
            if (name.Contains("(Konflikt", StringComparison.OrdinalIgnoreCase))
            {
                if (IsConflictCopyOf(p, state)) result.ExpectedConflictCopies.Add(p);
                else result.UnexpectedConflictCopies.Add(p);
                continue;
            }
            if (quick) continue;
            // Office lock files (~$), .tmp files and ~WR files are labelled as temp or lock files.
            string kind = name.StartsWith("~$", StringComparison.Ordinal) || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || name.StartsWith("~WR", StringComparison.OrdinalIgnoreCase)
                ? "Temp-/Sperrdatei" : entry.IsFolder ? "Ordner" : "Datei";
            result.UnexpectedOther.Add(p + " (" + kind + ")");
        }
    }

    /// <summary>
    /// An unreadable local file or one missing remotely is recorded as an undetermined mismatch; a
    /// match increments Ok.
    /// </summary>
    private static void CompareWithLocal(RunContext run, Dictionary<string, TargetEntry> remote, string relative, VerifyResult result)
    {
        Hashes local;
        try { local = Hashes.OfFile(run.Full(relative)); }
        catch (IOException ex) { result.UndeterminedMismatch.Add(relative + ": lokal nicht lesbar (" + ex.Message + ")"); return; }
        if (!remote.TryGetValue(relative, out var entry) || entry.IsFolder)
        {
            result.UndeterminedMismatch.Add(relative + ": lokal vorhanden, fehlt in SharePoint");
            return;
        }
        // Files with an Office name are accepted despite a hash difference, and sizes are not
        // compared at all.
        if (!string.Equals(entry.QuickXor, local.QuickXor, StringComparison.Ordinal) && !ContentCompare.IsOpenXmlName(relative))
        {
            result.UndeterminedMismatch.Add($"{relative}: SharePoint {entry.Size:N0} Bytes / {entry.QuickXor}, lokal {local.Size:N0} Bytes / {local.QuickXor}");
            return;
        }
        result.Ok++;
    }

    /// <summary>
    /// Example: "docs/Bericht (Konflikt 2).docx" gives original name "Bericht" plus ".docx", joined
    /// with the directory "docs", normalized with Norm and looked up in ConflictAllowed.
    /// </summary>
    private static bool IsConflictCopyOf(string path, ExpectedState state)
    {
        string name = Path.GetFileName(path);
        int marker = name.IndexOf(" (Konflikt", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) return false;
        string original = Path.Combine(Path.GetDirectoryName(path) ?? "", name[..marker] + Path.GetExtension(name));
        return state.ConflictAllowed.Contains(ExpectedState.Norm(original));
    }

    /// <summary>Sucht im Sicherungsverzeichnis des Agenten nach Dateien des Testlaufs.</summary>
    public static List<string> FindBackups(RunContext run)
    {
        // The user's SID names the per-user subfolder under each backup root.
        using var identity = WindowsIdentity.GetCurrent();
        string sid = identity.User!.Value;
        var roots = new List<string>();
        string? agent = AgentBackupDirectory();
        if (agent != null) roots.Add(agent);
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LorvaLin.Drive", "Users", sid, "Sicherung"));
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\dorsaria\LorvaLin.Drive"))
        {
            // BackupRoot gets only the SID appended, whereas CacheRoot gets the SID and
            // "Sicherung".
            if (key?.GetValue("BackupRoot") is string policy) roots.Add(Path.Combine(Environment.ExpandEnvironmentVariables(policy), sid));
            if (key?.GetValue("CacheRoot") is string cache) roots.Add(Path.Combine(Environment.ExpandEnvironmentVariables(cache), sid, "Sicherung"));
        }
        // Example: RunId "r42" gives "\_stress\r42\", so "D:\B\x\_stress\r42\a\b.txt" yields
        // "a\b.txt"; the backslashes match Windows paths only.
        string marker = $"\\_stress\\{run.RunId}\\";
        var found = new List<string>();
        // Roots are de-duplicated case-insensitively and non-existent ones are skipped.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(root!, "*", SearchOption.AllDirectories))
            {
                if (!file.Contains(marker, StringComparison.OrdinalIgnoreCase)) continue;
                string rel = file[(file.IndexOf(marker, StringComparison.OrdinalIgnoreCase) + marker.Length)..];
                string name = Path.GetFileName(file);
                // Files whose names start with "_vti_" are marked as expected, because SharePoint
                // rejects such names.
                found.Add(rel + (name.StartsWith("_vti_", StringComparison.OrdinalIgnoreCase) ? " (erwartet: von SharePoint abgelehnter Name)" : ""));
            }
        return found;
    }

    /// <summary>Sicherungsverzeichnis laut laufendem Agenten (Status-Pipe), falls erreichbar.</summary>
    internal static string? AgentBackupDirectory()
    {
        try
        {
            // The pipe name includes the session ID, so only an agent in the same session is
            // reached.
            int sessionId = Process.GetCurrentProcess().SessionId;
            using var pipe = new NamedPipeClientStream(".", "LorvaLin.Drive." + sessionId,
                PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            // Waits up to 3000 ms; a TimeoutException is caught below and yields null.
            pipe.Connect(3000);
            // The request is a single newline-terminated JSON object, and the reply is read as one
            // line.
            var req = Encoding.UTF8.GetBytes("{\"command\":\"GetStatus\"}\n");
            pipe.Write(req, 0, req.Length);
            pipe.Flush();
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            string? line = reader.ReadLine();
            if (line == null) return null;
            using var doc = JsonDocument.Parse(line);
            // Only a "status" object with a "backupDirectory" property is accepted; an empty or
            // null value is turned into null.
            if (doc.RootElement.TryGetProperty("status", out var status) &&
                status.ValueKind == JsonValueKind.Object &&
                status.TryGetProperty("backupDirectory", out var dir))
            {
                string? value = dir.GetString();
                return string.IsNullOrEmpty(value) ? null : value;
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        { return null; }
    }
}
