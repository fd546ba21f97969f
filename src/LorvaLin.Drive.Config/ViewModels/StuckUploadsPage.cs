/*
 * Lists the uploads the agent reports as stuck and sends actions for single entries back to it
 * through PipeClient. LoadAsync fetches the list as JSON and fills Rows sorted by reason, then by
 * path, and fills ReasonGroups with a count for each reason. ActAsync sends an action with the
 * selected row's id and an optional value, then reloads the list but keeps the action's result as
 * the message. Selected drives the enabled state of most action commands and fills NewName from
 * the selected path's file name.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.Config.ViewModels;

public sealed record StuckRow(string Id, string DriveLetter, string LocalPath, string Operation,
    long Bytes, DateTime SinceUtc, int Attempts, string Error, string Reason, string Host, bool HasContent)
{
    /// <summary>
    /// Sizes from 1048576 bytes upward show as MB with one decimal, and smaller ones as whole KB;
    /// e.g. 1572864 bytes gives 1.5 MB and 2048 bytes gives 2 KB, with the decimal separator taken
    /// from the current culture.
    /// </summary>
    public string Size => Bytes >= 1048576 ? $"{Bytes / 1048576.0:N1} MB" : $"{Bytes / 1024.0:N0} KB";
    /// <summary>
    /// The stored UTC time is converted to local time and formatted day-first with the German
    /// culture, whatever the UI culture is.
    /// </summary>
    public string Since => SinceUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm",
        System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
}

/// <summary>
/// Hängende Uploads: Einträge, die der Agent derzeit nicht hochladen kann, als Liste mit Aktionen
/// (erneut versuchen, umbenennen, Kopie sichern, auslagern, neu importieren). Die Aktionen führt der
/// Agent aus; danach wird die Liste neu geladen.
/// </summary>
public sealed class StuckUploadsPage : CatalogPage
{
    public ObservableCollection<StuckRow> Rows { get; } = new();
    public ObservableCollection<string> ReasonGroups { get; } = new();

    StuckRow? _selected;
    public StuckRow? Selected
    {
        get => _selected;
        set
        {
            // NewName is filled only when the selection really changes to a non-null row; clearing
            // the selection keeps whatever name was typed last.
            if (SetProperty(ref _selected, value) && value is not null)
                NewName = Path.GetFileName(value.LocalPath);
        }
    }

    string _newName = "";
    public string NewName { get => _newName; set => SetProperty(ref _newName, value ?? ""); }
    string _copyTarget = "";
    public string CopyTarget { get => _copyTarget; set => SetProperty(ref _copyTarget, value ?? ""); }
    string _reimportFolder = "";
    public string ReimportFolder { get => _reimportFolder; set => SetProperty(ref _reimportFolder, value ?? ""); }

    public StuckUploadsPage(MainViewModel main, MachineSettings m)
        : base(main, "Hängende Uploads", "\uE7BA",
               "", m)
    {
        LoadCommand = new AsyncCommand(LoadAsync);
        // The second lambda is the can-execute check: retry and rename need a selected row, copy
        // and swap-out also need HasContent, and reimport needs only a non-blank folder because it
        // does not depend on the selection.
        RetryCommand = new AsyncCommand(() => ActAsync("retry"), () => Selected is not null);
        RenameCommand = new AsyncCommand(() => ActAsync("rename", NewName),
            () => Selected is not null && NewName.Trim().Length > 0);
        CopyCommand = new AsyncCommand(() => ActAsync("copyto", CopyTarget),
            () => Selected is { HasContent: true } && CopyTarget.Trim().Length > 0);
        SwapOutCommand = new AsyncCommand(() => ActAsync("swapout"),
            () => Selected is { HasContent: true });
        ReimportCommand = new AsyncCommand(() => ActAsync("reimport", ReimportFolder),
            () => ReimportFolder.Trim().Length > 0);
    }

    public AsyncCommand LoadCommand { get; }
    public AsyncCommand RetryCommand { get; }
    public AsyncCommand RenameCommand { get; }
    public AsyncCommand CopyCommand { get; }
    public AsyncCommand SwapOutCommand { get; }
    public AsyncCommand ReimportCommand { get; }

    async Task LoadAsync()
    {
        try
        {
            // The list request waits at most 10 seconds, and the collections are cleared only
            // after it returns, so on a caught exception the previous list stays visible.
            var r = await PipeClient.SendAsync(new AgentRequest(AgentCommand.GetStuckUploads), TimeSpan.FromSeconds(10));
            Rows.Clear();
            ReasonGroups.Clear();
            if (!r.Ok || r.Text is null)
            {
                Message = r.Error ?? "Der Agent hat keine Liste geliefert.";
                return;
            }
            // A JSON null deserializes to null and is treated as an empty list.
            var items = JsonSerializer.Deserialize<List<StuckRow>>(r.Text, IpcJson.Options) ?? new();
            foreach (var i in items.OrderBy(x => x.Reason)
                .ThenBy(x => x.LocalPath, StringComparer.CurrentCultureIgnoreCase)) Rows.Add(i);
            // Groups are ordered by size, largest first; e.g. three rows with reason A and one
            // with reason B give "A: 3" followed by "B: 1".
            foreach (var g in items.GroupBy(x => x.Reason).OrderByDescending(g => g.Count()))
                ReasonGroups.Add($"{g.Key}: {g.Count()}");
            Message = items.Count == 0 ? "Keine hängenden Uploads."
                : $"{items.Count} Einträge können derzeit nicht hochgeladen werden.";
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException
                                       or UnauthorizedAccessException)
        { Message = "Der Agent läuft nicht."; }
    }

    async Task ActAsync(string action, string? value = null)
    {
        try
        {
            // The payload carries the action, the selected row's id (null when nothing is
            // selected) and the optional value, and the agent gets up to two minutes to answer.
            var payload = JsonSerializer.Serialize(new { action, id = Selected?.Id, value }, IpcJson.Options);
            var r = await PipeClient.SendAsync(
                new AgentRequest(AgentCommand.StuckAction) { Text = payload }, TimeSpan.FromMinutes(2));
            // A non-empty reply other than "OK" is shown as it is, "OK" or an empty reply becomes
            // "Erledigt.", and a failed reply shows its error.
            Message = r.Ok ? (r.Text is { Length: > 0 } t && t != "OK" ? t : "Erledigt.") : r.Error ?? "Fehler.";
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException
                                       or UnauthorizedAccessException)
        { Message = "Der Agent läuft nicht."; }
        // LoadAsync overwrites Message with its own summary, so the action's message is saved and
        // put back after the reload; the reload also runs after a caught exception.
        var actionMessage = Message;
        await LoadAsync();
        Message = actionMessage;
    }
}
