using System.Text;
using LorvaLin.Drive.Core;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Eine geschriebene Vorlage: Pfad unter dem Zielordner und wofür sie dient.</summary>
public sealed record TemplateFile(string RelativePath, string Purpose);

/// <summary>
/// Vorlagen für den Rollout: Datensammler der Leistungsindikatoren, Intune-Erkennungsskript,
/// Richtlinienvorlagen (ADMX/ADML) und Musterrichtlinien.
/// </summary>
public static class Templates
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>Erkennungsskript der Win32-App: Agent vorhanden und mindestens diese Version.</summary>
    public static string DetectionScript =>
        "# LorvaLin.Drive " + ProductInfo.Version + " – Erkennungsskript für die Win32-App in Intune\r\n" +
        "$exe = Join-Path $env:ProgramFiles 'LorvaLin.Drive\\" + ProductInfo.AgentExeName + "'\r\n" +
        "if (Test-Path $exe) {\r\n" +
        "    $v = (Get-Item $exe).VersionInfo.ProductVersion -replace '[-+].*$', ''\r\n" +
        "    if ([version]$v -ge [version]'" + ProductInfo.Version.Split('-')[0] + "') { Write-Output \"LorvaLin.Drive $v\"; exit 0 }\r\n" +
        "}\r\n" +
        "exit 1\r\n";

    public static IReadOnlyList<TemplateFile> Export(string directory, string? policyDefinitionsDirectory)
    {
        var written = new List<TemplateFile>();
        void Put(string relative, string content, string purpose)
        {
            var path = Path.Combine(directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content, Utf8);
            written.Add(new TemplateFile(relative, purpose));
        }

        Put(Path.Combine("logman", "LorvaLin.Drive-Datensammler.cmd"),
            "@echo off\r\nrem Datensammler für die Leistungsindikatoren von LorvaLin.Drive (alle 15 s, CSV unter %SystemDrive%\\PerfLogs\\LorvaLin.Drive).\r\n" +
            "logman create counter \"LorvaLin.Drive\" -c \"\\LorvaLin.Drive(*)\\*\" -si 00:00:15 -f csv -o \"%SystemDrive%\\PerfLogs\\LorvaLin.Drive\\LorvaLin.Drive\" -v mmddhhmm\r\n" +
            "logman start \"LorvaLin.Drive\"\r\n",
            "Datensammler der Leistungsindikatoren anlegen und starten (als Administrator)");
        Put(Path.Combine("intune", "Erkennung-LorvaLinDrive.ps1"), DetectionScript, "Erkennungsskript der Win32-App in Intune");

        if (policyDefinitionsDirectory is not null && Directory.Exists(policyDefinitionsDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(policyDefinitionsDirectory, "*.adm?", SearchOption.AllDirectories).Order())
            {
                var relative = Path.Combine("PolicyDefinitions", Path.GetRelativePath(policyDefinitionsDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, relative))!);
                File.Copy(file, Path.Combine(directory, relative), overwrite: true);
                written.Add(new TemplateFile(relative, file.EndsWith(".admx", StringComparison.OrdinalIgnoreCase)
                    ? "Richtlinienvorlage (in den zentralen Speicher der Gruppenrichtlinien kopieren)"
                    : "Sprachdatei der Richtlinienvorlage"));
            }
        }

        Put(Path.Combine("Musterrichtlinien", "Terminalserver.reg"), Reg(
                "Terminalserver: Arbeitsplatzregistrierung sperren, Anmeldemethode „Nur Browser“.",
                (@"SOFTWARE\Policies\Microsoft\Windows\WorkplaceJoin", "BlockAADWorkplaceJoin", 1),
                (ProductInfo.PolicyKeyPath, "LoginMethod", 1)),
            "Musterrichtlinie für Terminalserver (BlockAADWorkplaceJoin = 1, Anmeldemethode „Nur Browser“)");
        Put(Path.Combine("Musterrichtlinien", "Tenant-Migration.reg"), Reg(
                "Tenant-Migration: Anmeldemethode „Nur Browser“.",
                (ProductInfo.PolicyKeyPath, "LoginMethod", 1)),
            "Musterrichtlinie während einer Tenant-Migration (Anmeldemethode „Nur Browser“)");
        return written;
    }

    private static string Reg(string title, params (string Key, string Name, int Value)[] values)
    {
        var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");
        sb.Append("; LorvaLin.Drive Musterrichtlinie ").Append(title).Append("\r\n; Zum Nachbilden in Gruppenrichtlinien bzw. für Testsysteme.\r\n");
        foreach (var (key, name, value) in values)
        {
            sb.Append($"\r\n[HKEY_LOCAL_MACHINE\\{key}]\r\n\"{name}\"=dword:{value:x8}\r\n");
        }
        return sb.ToString();
    }
}
