using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using LorvaLin.Drive.Core;

namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Macht aus dem LorvaLin.Drive-Paket (ZIP oder entpackter Ordner mit install.cmd) ein Intune-Paket:
/// Werte der Win32-App, Erkennungsskript, Richtlinienvorlagen, Profil, Remediation und Compliance,
/// mit dem Microsoft Win32 Content Prep Tool (IntuneWinAppUtil.exe) zusätzlich die .intunewin-Datei.
/// </summary>
public static class IntunePackage
{
    /// <param name="Input">ZIP oder entpackter Ordner des Pakets.</param>
    /// <param name="Output">Zielordner.</param>
    /// <param name="Tool">IntuneWinAppUtil.exe; null = nur Profilexport.</param>
    /// <param name="AllowUnsigned">Nur Labor: Programmdateien ohne gültige Signatur zulassen.</param>
    public sealed record Request(string Input, string Output, string? Tool, bool AllowUnsigned);

    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>0 = fertig, sonst abgebrochen (Grund in <paramref name="log" />).</summary>
    public static async Task<int> RunAsync(Request request, Action<string> log)
    {
        Directory.CreateDirectory(request.Output);
        var source = request.Input;
        if (File.Exists(source))
        {
            source = Path.Combine(request.Output, "Quelle");
            if (Directory.Exists(source)) { Directory.Delete(source, recursive: true); }
            log("Paket wird entpackt nach " + source);
            ZipFile.ExtractToDirectory(request.Input, source);
        }
        if (!File.Exists(Path.Combine(source, "install.cmd")))
        {
            log("Kein install.cmd im Paket " + request.Input + " – ist das ein LorvaLin.Drive-Paket?");
            return 2;
        }

        var programs = Directory.EnumerateFiles(source, "LorvaLin.Drive*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();
        if (!request.AllowUnsigned && programs.FirstOrDefault(f => !Signature.IsValid(f)) is { } unsigned)
        {
            log("Nicht gültig signiert: " + Path.GetRelativePath(source, unsigned) + ". Nur im Labor mit --unsigniert-erlauben.");
            return 2;
        }

        void Put(string relative, string content)
        {
            var path = Path.Combine(request.Output, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content, Utf8);
            log("Geschrieben: " + relative);
        }

        var uninstall = File.Exists(Path.Combine(source, "uninstall.cmd")) ? "uninstall.cmd" : "(kein uninstall.cmd im Paket)";
        Put("Win32-App.txt",
            $"Win32-App LorvaLin.Drive {ProductInfo.Version} (Intune › Apps › Windows › Windows-App (Win32))\r\n" +
            "App-Paketdatei: install.intunewin\r\n" +
            "Installationsbefehl: install.cmd CLIENTID=<Client-ID> TENANTID=<Tenant-ID>\r\n" +
            $"Deinstallationsbefehl: {uninstall}\r\n" +
            "Installationsverhalten: System\r\n" +
            "Neustart des Geräts: Verhalten anhand von Rückgabecodes ermitteln (3010 = Neustart nötig)\r\n" +
            "Anforderungen: 64 Bit\r\n" +
            "Erkennungsregel: Benutzerdefiniertes Skript Erkennung-LorvaLinDrive.ps1 (als 64-Bit-Prozess)\r\n");
        Put("Erkennung-LorvaLinDrive.ps1", Templates.DetectionScript);

        var admx = Path.Combine(source, "PolicyDefinitions");
        var admxFiles = Directory.Exists(admx) ? Directory.EnumerateFiles(admx, "*.adm?", SearchOption.AllDirectories).Order().ToList() : [];
        foreach (var file in admxFiles)
        {
            var relative = Path.Combine("PolicyDefinitions", Path.GetRelativePath(admx, file));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(request.Output, relative))!);
            File.Copy(file, Path.Combine(request.Output, relative), overwrite: true);
            log("Kopiert: " + relative);
        }
        Put(Path.Combine("Profile", "ADMX-Import.txt"), admxFiles.Count == 0
            ? "Das Paket enthält keine Richtlinienvorlagen (PolicyDefinitions); Einstellungen per Gruppenrichtlinie setzen.\r\n"
            : "Konfigurationsprofil › Vorlagen › Importierte administrative Vorlagen: PolicyDefinitions\\LorvaLin.Drive.admx " +
              "mit der Sprachdatei PolicyDefinitions\\de-DE\\LorvaLin.Drive.adml importieren, danach ein Profil aus der importierten Vorlage anlegen.\r\n");
        Put(Path.Combine("Remediations", "BlockAADWorkplaceJoin-Erkennung.ps1"),
            "# Mehrbenutzer-Hosts: Arbeitsplatzregistrierung muss gesperrt sein (BlockAADWorkplaceJoin = 1).\r\n" +
            "$v = (Get-ItemProperty 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WorkplaceJoin' -Name BlockAADWorkplaceJoin -ErrorAction SilentlyContinue).BlockAADWorkplaceJoin\r\n" +
            "if ($v -eq 1) { exit 0 } else { Write-Output 'BlockAADWorkplaceJoin fehlt'; exit 1 }\r\n");
        Put(Path.Combine("Remediations", "BlockAADWorkplaceJoin-Behebung.ps1"),
            "New-Item 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WorkplaceJoin' -Force | Out-Null\r\n" +
            "Set-ItemProperty 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows\\WorkplaceJoin' -Name BlockAADWorkplaceJoin -Value 1 -Type DWord\r\n");
        Put(Path.Combine("Compliance", "LorvaLinDrive-Compliance.ps1"),
            "$exe = Join-Path $env:ProgramFiles 'LorvaLin.Drive\\" + ProductInfo.AgentExeName + "'\r\n" +
            "$v = if (Test-Path $exe) { (Get-Item $exe).VersionInfo.ProductVersion -replace '[-+].*$', '' } else { '0.0.0' }\r\n" +
            "@{ LorvaLinDriveVersion = $v } | ConvertTo-Json -Compress\r\n");
        Put(Path.Combine("Compliance", "LorvaLinDrive-Compliance.json"),
            "{\"Rules\":[{\"SettingName\":\"LorvaLinDriveVersion\",\"Operator\":\"GreaterEquals\",\"DataType\":\"Version\",\"Operand\":\"" +
            ProductInfo.Version.Split('-')[0] + "\",\"MoreInfoUrl\":\"https://www.dorsaria.example\"," +
            "\"RemediationStrings\":[{\"Language\":\"de_DE\",\"Title\":\"LorvaLin.Drive veraltet\",\"Description\":\"LorvaLin.Drive über das Unternehmensportal aktualisieren.\"}]}]}\r\n");

        if (request.Tool is null)
        {
            log("Ohne --tool nur Profilexport; die .intunewin-Datei erstellt IntuneWinAppUtil.exe.");
            return 0;
        }
        if (!File.Exists(request.Tool))
        {
            log("IntuneWinAppUtil.exe nicht gefunden: " + request.Tool + " (Microsoft Win32 Content Prep Tool).");
            return 2;
        }

        var psi = new ProcessStartInfo(request.Tool)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "-c", source, "-s", "install.cmd", "-o", request.Output, "-q" }) { psi.ArgumentList.Add(arg); }
        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => { if (e.Data is { Length: > 0 } line) { log(line); } };
        process.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } line) { log(line); } };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync().ConfigureAwait(false);
        if (process.ExitCode != 0 || !File.Exists(Path.Combine(request.Output, "install.intunewin")))
        {
            log($"IntuneWinAppUtil.exe beendet mit {process.ExitCode}; keine install.intunewin erzeugt.");
            return process.ExitCode == 0 ? 2 : process.ExitCode;
        }
        log("Intune-Paket: " + Path.Combine(request.Output, "install.intunewin"));
        return 0;
    }
}
