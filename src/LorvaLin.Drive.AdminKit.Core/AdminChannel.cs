using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Ein hängender Eintrag, wie ihn der Agent in der Vorschau liefert.</summary>
public sealed record PreviewItem(string Id, string DriveLetter, string DriveId, string LocalPath, string Operation, long Bytes,
    DateTime SinceUtc, int Attempts, string? Error, StuckReason Reason, string? Host, bool HasContent);

/// <summary>Was ein Not-Aus abtragen würde: Anzahl, Bytes, Laufwerke, ältester Eintrag, je Grund; Einträge nur mit Pfaden.</summary>
public sealed record PreviewResult(int Count, long Bytes, IReadOnlyList<string> Drives, DateTime? OldestUtc,
    IReadOnlyDictionary<string, int> Reasons, IReadOnlyList<PreviewItem> Items);

/// <summary>Was der Agent am anderen Ende der Pipe erfüllen muss.</summary>
public sealed record ServerRequirements
{
    /// <summary>Das Programm des Agenten muss gültig signiert sein.</summary>
    public bool RequireSignature { get; init; } = true;

    /// <summary>Ordner, aus denen der Agent laufen darf.</summary>
    public IReadOnlyList<string> AllowedDirectories { get; init; } =
        [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LorvaLin.Drive")];

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint serverProcessId);

    /// <summary>Prüft den Serverprozess; null = in Ordnung, sonst der Grund.</summary>
    public string? Check(NamedPipeClientStream pipe)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid)) { return "Serverprozess der Pipe nicht ermittelbar."; }
        using var process = Process.GetProcessById((int)pid);
        var exe = process.MainModule?.FileName ?? "";
        if (!AllowedDirectories.Any(d => exe.StartsWith(Path.GetFullPath(d).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
        {
            return $"Der Agent läuft nicht aus einem zugelassenen Ordner ({exe}).";
        }
        return RequireSignature && !Signature.IsValid(exe) ? $"Der Agent ist nicht gültig signiert ({exe})." : null;
    }
}

/// <summary>
/// Admin-Kanal zum Agenten einer Sitzung (Pipe LorvaLin.Drive.Admin.&lt;Sitzung&gt;): Status, Vorschau und
/// Not-Aus hängender Uploads, Re-Import aus der Quarantäne und Übernahme verwaister Uploads.
/// Verlangt erhöhte Administratorrechte.
/// </summary>
public sealed class AdminChannel
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongTimeout = TimeSpan.FromMinutes(30);
    private readonly ServerRequirements _requirements;

    public AdminChannel(int session, ServerRequirements requirements)
    {
        Session = session;
        _requirements = requirements;
    }

    public int Session { get; }

    /// <summary>Sitzungen mit Admin-Kanal.</summary>
    public static IReadOnlyList<int> Sessions() => AdminPipeClient.Sessions();

    /// <summary>Zustand der Laufwerke der Sitzung als Text des Agenten.</summary>
    public async Task<string> StatusAsync()
    {
        var response = await SendAsync(new AgentRequest(AgentCommand.AdminStatus), Timeout).ConfigureAwait(false);
        return response.Text ?? "";
    }

    /// <summary>Vorschau: ändert nichts.</summary>
    public async Task<PreviewResult> PreviewAsync(StopRequestDto scope)
    {
        var response = await SendAsync(new AgentRequest(AgentCommand.AdminStopPreview)
            { Text = JsonSerializer.Serialize(scope, IpcJson.Options) }, Timeout).ConfigureAwait(false);
        return Payload<PreviewResult>(response);
    }

    /// <summary>Not-Aus: nur mit der Bestätigung „VERWERFEN &lt;Anzahl&gt;“ und einer Begründung.</summary>
    public async Task<AdminResult> EmergencyStopAsync(StopRequestDto scope, int count, string confirmation, string reason)
    {
        if (!QuarantineFiles.ConfirmationMatches(confirmation, count))
        {
            return AdminResult.Fail($"Bestätigung fehlt: „VERWERFEN {count.ToString(CultureInfo.InvariantCulture)}“ eintippen.");
        }
        if (string.IsNullOrWhiteSpace(reason)) { return AdminResult.Fail("Begründung fehlt."); }
        var response = await SendAsync(new AgentRequest(AgentCommand.AdminEmergencyStop)
        {
            Text = JsonSerializer.Serialize(scope with { ConfirmedCount = count, Reason = reason }, IpcJson.Options)
        }, LongTimeout).ConfigureAwait(false);
        return Payload<AdminResult>(response);
    }

    /// <summary>Legt die Dateien einer Quarantäne wieder als ungesendete Änderungen an.</summary>
    public async Task<AdminResult> ReimportAsync(string quarantineDirectory) =>
        Payload<AdminResult>(await SendAsync(new AgentRequest(AgentCommand.AdminReimport) { Text = quarantineDirectory }, LongTimeout).ConfigureAwait(false));

    /// <summary>Übernimmt exportierte verwaiste Uploads des Benutzers der Sitzung (ohne Freigabe: die aus der Richtlinie).</summary>
    public async Task<AdminResult> ImportOrphansAsync(string? share) =>
        Payload<AdminResult>(await SendAsync(new AgentRequest(AgentCommand.AdminImportOrphans) { Text = share }, LongTimeout).ConfigureAwait(false));

    /// <summary>Liste der Einträge als CSV (Semikolon, für Excel).</summary>
    public static string ToCsv(PreviewResult preview)
    {
        static string Cell(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        var sb = new StringBuilder("Laufwerk;Pfad;Vorgang;Grund;Bytes;Seit (UTC);Versuche;Host;Fehler\r\n");
        foreach (var i in preview.Items)
        {
            sb.Append(CultureInfo.InvariantCulture,
                $"{Cell(i.DriveLetter)};{Cell(i.LocalPath)};{Cell(i.Operation)};{Cell(StuckReasons.Text(i.Reason))};{i.Bytes};{i.SinceUtc:yyyy-MM-dd HH:mm};{i.Attempts};{Cell(i.Host)};{Cell(i.Error)}\r\n");
        }
        return sb.ToString();
    }

    private async Task<AgentResponse> SendAsync(AgentRequest request, TimeSpan timeout)
    {
        var response = await AdminPipeClient.SendAsync(Session, request, timeout, default, _requirements.Check).ConfigureAwait(false);
        return response.Ok ? response : throw new InvalidOperationException(response.Error ?? "Der Agent hat die Anfrage abgelehnt.");
    }

    private static T Payload<T>(AgentResponse response) =>
        JsonSerializer.Deserialize<T>(response.Text ?? "", IpcJson.Options)
        ?? throw new IOException("Ungültige Antwort vom Agent.");
}
