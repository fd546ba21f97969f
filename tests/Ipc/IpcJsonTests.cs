using System.Text.Json;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.Tests.Ipc;

public class IpcJsonTests
{
    [Fact]
    public void AgentStatus_reads_back_equal_with_camelCase_names_and_enums_as_strings()
    {
        var status = new AgentStatus(AgentState.LoginRequired, OverallState.Error, 7344)
        {
            Version = "1.0.0", BackupDirectory = @"C:\Sicherung", StartedUtc = new DateTime(2026, 10, 26, 9, 0, 0, DateTimeKind.Utc),
            Drives = [new DriveStatusDto { Letter = "S", DisplayName = "Vertrieb", Url = "https://x/sites/v", State = "Fehler", Message = "Keine Verbindung", IsError = true }],
            Notices = [new NoticeDto(1, DateTime.UnixEpoch, "Info", "Titel", "Meldung")],
            Settings = [new SettingDto("Speicher", "Cache", "4096 MB", "Richtlinie")],
            License = new LicenseDto { Status = "Trial", StatusText = "Testzeitraum", Message = "noch 23 Tage" },
            RestartPending = ["Cache-Stammverzeichnis"],
        };

        var json = JsonSerializer.Serialize(status, IpcJson.Options);
        var back = JsonSerializer.Deserialize<AgentStatus>(json, IpcJson.Options)!;

        Assert.Equal(json, JsonSerializer.Serialize(back, IpcJson.Options));
        Assert.Contains("\"state\":\"LoginRequired\"", json);
        Assert.Contains("\"overall\":\"Error\"", json);
        Assert.Contains("\"backupDirectory\":", json); // read by the stresstest
        Assert.Null(back.Drives[0].Hint);
        Assert.Null(back.License!.LimitedEdition);
    }

    [Fact]
    public void AgentRequest_reads_back_equal_and_accepts_raw_tool_json()
    {
        var request = new AgentRequest(AgentCommand.GetCache) { Cache = new CacheQueryDto(null, "name", false, 0, 200), Detail = true };

        var json = JsonSerializer.Serialize(request, IpcJson.Options);

        Assert.Contains("\"command\":\"GetCache\"", json);
        Assert.Equal(request, JsonSerializer.Deserialize<AgentRequest>(json, IpcJson.Options));
        Assert.Equal(new AgentRequest(AgentCommand.GetStatus), JsonSerializer.Deserialize<AgentRequest>("{\"command\":\"GetStatus\"}", IpcJson.Options));
        Assert.Equal(new AgentRequest(AgentCommand.RefreshMappings) { Text = "S" },
            JsonSerializer.Deserialize<AgentRequest>("{\"Command\":\"refreshMappings\",\"TEXT\":\"S\"}", IpcJson.Options));
    }
}
