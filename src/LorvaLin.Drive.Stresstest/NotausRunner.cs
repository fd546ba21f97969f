/*
 * Runs the emergency-stop profile end to end. It writes seeded random files into a per-run folder
 * under the locked path, then polls the agent every 30 s until all of them are reported stuck.
 * Next it asks the admin pipe for a preview and then the emergency stop for the drive's stuck
 * entries. Finally it checks the quarantine manifest against the hashes recorded at write time and
 * the local folder for leftovers, recording deviations as findings.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// Profil notaus: legt Dateien in einem eigenen Ordner unter einem gesperrten Pfad des eingebundenen Laufwerks an,
/// in den der Agent nicht hochladen kann. Sobald die Warteschlange sie als hängend meldet, wird der Not-Aus für die
/// hängenden Einträge ausgelöst: jede Datei muss anschließend im Quarantäneverzeichnis mit ihrem ursprünglichen
/// Namen und passender Prüfsumme liegen, und der gesperrte Ordner darf lokal keine Dateien mehr enthalten.
/// </summary>
internal static class NotausRunner
{
    /// <summary>
    /// Produces the camelCase property names sent in the selection, such as confirmedCount.
    /// </summary>
    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static async Task RunAsync(RunContext run, CancellationToken ct)
    {
        var o = run.Options;
        if (o.LockedFolder == null)
        {
            run.Note("Profil notaus: --gesperrt <Ordner> fehlt (Ordner auf dem Laufwerk, in den nicht hochgeladen werden kann). Nichts ausgeführt.");
            run.RecordFinding("Profil notaus ohne --gesperrt nicht ausführbar.");
            return;
        }

        // Leading backslashes are trimmed because Path.Combine would otherwise treat the locked
        // folder as rooted and drop run.Root. The run id in the folder name is also the marker
        // CountStuck searches for.
        var folder = Path.Combine(run.Root, o.LockedFolder.TrimStart('\\'), "_notaus-" + run.RunId);
        Directory.CreateDirectory(folder);
        // Maps each file name to the uppercase hex SHA-256 of the written bytes, with names
        // matched case-insensitively.
        var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Seeded, so the same seed reproduces the same sizes and contents; sizes range from 100 to
        // 3,999 bytes.
        var rng = new Random(o.Seed);
        for (var i = 0; i < o.NotausCount && !ct.IsCancellationRequested; i++)
        {
            var name = $"datei-{i:D5}.bin";
            var data = new byte[rng.Next(100, 4000)];
            rng.NextBytes(data);
            await File.WriteAllBytesAsync(Path.Combine(folder, name), data, ct).ConfigureAwait(false);
            expected[name] = Convert.ToHexString(SHA256.HashData(data));
        }

        run.Note($"Profil notaus: {expected.Count} Dateien unter {folder} angelegt; warte, bis der Agent sie als hängend meldet (höchstens {o.QueueWait.TotalMinutes:N0} min).");
        var until = DateTime.UtcNow + o.QueueWait;
        int stuck = 0;
        // Polls until every written file is reported stuck or QueueWait runs out; cancellation
        // during the delay throws out of RunAsync.
        while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
        {
            stuck = CountStuck(folder);
            if (stuck >= expected.Count) break;
            await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        }

        // A timeout or cancellation with fewer stuck entries ends the profile without sending
        // anything to the admin pipe.
        if (stuck < expected.Count)
        {
            run.RecordFinding($"Nur {stuck} von {expected.Count} Dateien als hängend gemeldet; Not-Aus nicht ausgelöst.");
            return;
        }

        // Auswahl: nur hängende Einträge des Laufwerks, begründet mit der Lauf-ID.
        var muster = new
        {
            Ids = (string[]?)null, DriveLetter = o.Drive?.TrimEnd(':'), All = false, OnlyStuck = true,
            WithPaths = false, ConfirmedCount = stuck, Reason = "Stresstest " + run.RunId, QuarantineRoot = (string?)null
        };
        // The preview goes first, and its count replaces ConfirmedCount, so the stop confirms the
        // number the agent matched rather than the number counted by polling. The drive letter is
        // sent without its colon, so "X:" becomes "X".
        var vorschau = AdminPipe.Send("AdminStopPreview", JsonSerializer.Serialize(muster, Camel));
        if (vorschau == null) { run.RecordFinding("Admin-Kanal nicht erreichbar (Werkzeug nicht mit erhöhten Rechten gestartet?). Not-Aus nicht geprüft."); return; }
        using (var doc = JsonDocument.Parse(vorschau))
        {
            var treffer = doc.RootElement.GetProperty("count").GetInt32();
            run.Note($"Not-Aus-Vorschau: {treffer} Einträge, {doc.RootElement.GetProperty("bytes").GetInt64():N0} Bytes.");
            muster = muster with { ConfirmedCount = treffer };
        }

        // Same selection as the preview, now carrying the previewed count.
        var antwort = AdminPipe.Send("AdminEmergencyStop", JsonSerializer.Serialize(muster, Camel));
        if (antwort == null) { run.RecordFinding("Not-Aus: keine Antwort des Agenten."); return; }
        using (var doc = JsonDocument.Parse(antwort))
        {
            if (!doc.RootElement.GetProperty("ok").GetBoolean())
            {
                run.RecordFinding("Not-Aus abgelehnt: " + doc.RootElement.GetProperty("error").GetString());
                return;
            }

            // The reply names the quarantine directory, which is expected to hold manifest.json
            // next to the quarantined files.
            var verzeichnis = doc.RootElement.GetProperty("directory").GetString()!;
            using var mf = JsonDocument.Parse(File.ReadAllText(Path.Combine(verzeichnis, "manifest.json")));
            var abweichungen = 0;
            int gesamt = 0;
            foreach (var e in mf.RootElement.GetProperty("Entries").EnumerateArray())
            {
                // Entries without a string File value are skipped and not counted in gesamt.
                if (e.GetProperty("File").ValueKind != JsonValueKind.String) continue;
                var gefunden = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(verzeichnis, e.GetProperty("File").GetString()!))));
                var name = Path.GetFileName(e.GetProperty("OriginalPath").GetString()!);
                gesamt++;
                // An entry counts as a deviation if its quarantined bytes do not match the
                // manifest hash, if this run did not write a file of that original name, or if the
                // hash differs from the one recorded at write time.
                if (gefunden != e.GetProperty("Sha256").GetString() || !expected.TryGetValue(name, out var vorher) || vorher != gefunden)
                    abweichungen++;
            }

            // A folder that was removed entirely counts as zero leftover files.
            var lokalRest = Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;
            run.Note($"Not-Aus geprüft: {gesamt} Dateien in {verzeichnis}, {abweichungen} Abweichungen; lokal noch {lokalRest} Dateien im gesperrten Ordner.");
            // A total other than the number written, for example 48 of 50, is a finding even
            // without hash deviations.
            if (abweichungen > 0 || gesamt != expected.Count)
                run.RecordFinding($"Quarantäne unvollständig oder abweichend ({gesamt} von {expected.Count}, {abweichungen} Abweichungen).");
            if (lokalRest > 0)
                run.RecordFinding($"{lokalRest} Dateien nach dem Not-Aus noch lokal sichtbar (Neusynchronisation unvollständig).");
        }
    }

    private static int CountStuck(string folder)
    {
        // A missing reply counts as zero stuck entries, so the wait loop keeps polling.
        var reply = AgentPipe.Send("GetStuckUploads", null);
        if (reply == null) return 0;
        using var doc = JsonDocument.Parse(reply);
        var marker = Path.GetFileName(folder);
        // Counts array entries whose localPath contains the per-run folder name, ignoring case;
        // entries without localPath or with a null value are not counted.
        return doc.RootElement.EnumerateArray().Count(e =>
            e.TryGetProperty("localPath", out var p) && (p.GetString() ?? "").Contains(marker, StringComparison.OrdinalIgnoreCase));
    }
}
