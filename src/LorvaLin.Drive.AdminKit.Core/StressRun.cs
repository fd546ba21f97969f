using System.Diagnostics;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Eingaben eines Stresstests; <see cref="Arguments" /> sind die Parameter von LorvaLin.Drive.Stresstest.exe.</summary>
public sealed record StressSettings
{
    /// <summary>Profile des Stresstests.</summary>
    public static IEnumerable<string> Profiles { get; } =
        ["klein", "gross", "office", "gemischt", "boese", "massenkopie", "abmeldung", "notaus"];

    public string Profile { get; init; } = "gemischt";

    /// <summary>Dauer wie „30m“ oder „2h“; leer = Vorgabe des Stresstests.</summary>
    public string Duration { get; init; } = "";
    public string Drive { get; init; } = "";
    public string TargetUrl { get; init; } = "";

    /// <summary>Ordner für den Trockenlauf ohne Laufwerk; leer = echter Lauf.</summary>
    public string DryRunFolder { get; init; } = "";
    public bool Word { get; init; }
    public bool Disruptions { get; init; }

    /// <summary>Weitere Parameter, durch Leerzeichen getrennt.</summary>
    public string Extra { get; init; } = "";
    public string ReportDirectory { get; init; } = "";

    public IEnumerable<string> Arguments()
    {
        var args = new List<string> { "--profil", Profile };
        if (Duration.Length > 0) { args.AddRange(["--dauer", Duration]); }
        if (DryRunFolder.Length > 0) { args.AddRange(["--trocken", DryRunFolder]); }
        else { args.AddRange(["--laufwerk", Drive, "--ziel-url", TargetUrl]); }
        if (Word) { args.Add("--word"); }
        if (Disruptions) { args.Add("--stoerungen"); }
        if (ReportDirectory.Length > 0) { args.AddRange(["--bericht", ReportDirectory]); }
        args.AddRange(Extra.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return args;
    }
}

/// <summary>Ein Lauf von LorvaLin.Drive.Stresstest.exe aus dem Ordner des Admin-Kits; liest Ampel und Bericht aus der Ausgabe.</summary>
public sealed class StressRun
{
    public static string ExePath => Path.Combine(AppContext.BaseDirectory, "LorvaLin.Drive.Stresstest.exe");

    /// <summary>GRÜN, GELB oder ROT nach dem Lauf.</summary>
    public string? Ampel { get; private set; }

    /// <summary>HTML-Bericht des Laufs.</summary>
    public string? ReportHtml { get; private set; }

    /// <summary>Startet den Lauf; Abbrechen beendet den Stresstest samt Unterprozessen.</summary>
    public async Task<int> RunAsync(StressSettings settings, Action<string> log, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in settings.Arguments()) { psi.ArgumentList.Add(arg); }

        using var process = new Process { StartInfo = psi };
        void Line(string? line)
        {
            if (line is null) { return; }
            log(line);
            var text = line.Trim();
            if (text.StartsWith("Ampel:", StringComparison.Ordinal)) { Ampel = text["Ampel:".Length..].Trim(); }
            else if (text.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) { ReportHtml = text.StartsWith("Bericht:", StringComparison.Ordinal) ? text["Bericht:".Length..].Trim() : text; }
        }
        process.OutputDataReceived += (_, e) => Line(e.Data);
        process.ErrorDataReceived += (_, e) => Line(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
        return process.ExitCode;
    }
}
