/*
 * Edits one tracked Word or Excel file through Office and records the result as the new expected
 * state. Edit runs EditWord or EditExcel on a worker thread; each starts the application through
 * App, saves a small change and quits. Errors from that thread are kept and rethrown after the
 * join. On timeout, the file is marked undetermined instead of being hashed again.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// Realer Produkttest: Office selbst editiert die Dateien, also dieselbe Pipeline
/// wie ein Nutzer. Die Automation läuft in einem STA-Thread mit hartem Zeitlimit,
/// weil Quit gegen einen Dialog blockieren kann: Nach Ablauf werden die neu
/// gestarteten Office-Prozesse beendet und es geht weiter. Spätes Binding über
/// dynamic, keine Interop-Assemblies.
/// </summary>
internal static class OfficeAutomation
{
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(120);

    /// <summary>Editiert die gewählte Word- oder Excel-Datei per Office-Automation und hinterlegt danach Hashes und eine Schattenkopie als Erwartung.</summary>
    public static string? Edit(RunContext run, KeyValuePair<string, ExpectedFile>? pick, bool word)
    {
        // With no pick, nothing is edited and null is returned.
        if (pick is not { } p) return null;
        var full = run.Full(p.Key);
        var progId = word ? "WINWORD" : "EXCEL";
        // The process IDs are taken before the start, so a timeout kills only Office instances
        // launched by this call and leaves Office windows that were already open.
        var before = Process.GetProcessesByName(progId).Select(x => x.Id).ToHashSet();
        Exception? error = null;
        var t = new Thread(() =>
        {
            try
            {
                if (word) EditWord(full); else EditExcel(full);
            }
            catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or
                                       TargetInvocationException or InvalidOperationException or ArgumentException or MissingMemberException)
            {
                // The exception is stored because an exception on the worker thread would not
                // reach the caller; Edit rethrows it after the join.
                error = e;
            }
        });
        // Office COM objects are apartment-threaded, and the state must be set before Start.
        t.SetApartmentState(ApartmentState.STA);
        // As a background thread, a hung Office call cannot keep the test process alive.
        t.IsBackground = true;
        t.Start();
        if (!t.Join(StepTimeout))
        {
            foreach (var q in Process.GetProcessesByName(progId).Where(x => !before.Contains(x.Id)))
            {
                try { q.Kill(true); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            run.OfficeHangs.Add($"{DateTime.Now:HH:mm:ss} {progId} hing länger als {StepTimeout.TotalSeconds:0} s bei {p.Key}; Prozess beendet.");
            // The file's content is unknown after a kill, so no hash is recorded, but the key is
            // still returned.
            run.State.MarkUndetermined(p.Key);
            return p.Key;
        }
        if (error != null) throw new InvalidOperationException($"{progId}: {error.Message}", error);
        var h = Hashes.OfFile(full);
        // A fresh GUID name keeps earlier shadow copies from being overwritten.
        var shadow = run.Shadow(Guid.NewGuid().ToString("N"));
        File.Copy(full, shadow);
        run.State.SetFile(p.Key, new ExpectedFile { Sha256 = h.Sha256, QuickXor = h.QuickXor, Size = h.Size, Shadow = shadow, OpenXml = true });
        return p.Key;
    }

    /// <summary>
    /// Throws if the ProgID is not registered or no instance is created.
    /// </summary>
    private static object App(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId) ?? throw new InvalidOperationException($"{progId} ist nicht installiert."))
        ?? throw new InvalidOperationException($"{progId} lässt sich nicht starten.");

    private static void EditWord(string path)
    {
        dynamic app = App("Word.Application");
        try
        {
            app.Visible = false;
            app.DisplayAlerts = 0;
            dynamic doc = app.Documents.Open(path);
            doc.Content.InsertAfter($"\r\nStresstest {DateTime.Now:O}");
            doc.Save();
            doc.Close(false);
        }
        finally
        {
            // Quit sits in finally so Office exits even when Open or Save throws.
            app.Quit(false);
        }
    }

    private static void EditExcel(string path)
    {
        dynamic app = App("Excel.Application");
        try
        {
            app.Visible = false;
            app.DisplayAlerts = false;
            dynamic wb = app.Workbooks.Open(path);
            dynamic ws = wb.Worksheets[1];
            // Cells indices are 1-based, so this writes cell B1 of the first worksheet.
            ws.Cells[1, 2].Value2 = $"Stresstest {DateTime.Now:O}";
            wb.Save();
            wb.Close(false);
        }
        finally
        {
            app.Quit();
        }
    }
}
