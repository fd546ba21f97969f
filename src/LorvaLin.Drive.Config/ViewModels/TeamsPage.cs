/*
 * Edits the Teams automation settings as ten Setting objects and runs a preview of which teams the
 * agent logic would mount. The preview requires a connection, then takes the simulated candidate
 * configuration from Main. It passes the candidate's Teams settings to the check service and lists
 * each team, followed by its channels, as rows.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows.Input;

using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.Config.ViewModels;

public sealed class TeamsPage : PageViewModel
{
	private const Core.Remote.ChannelKind ChannelKindPrivate = Core.Remote.ChannelKind.Private;
	private const Core.Remote.ChannelKind ChannelKindShared = Core.Remote.ChannelKind.Shared;

	public TeamsPage(MainViewModel main, TeamsSettings t) : base(main, "Teams-Automatik", "\uE716")
	{
		Enabled = new Setting<bool>(nameof(t.Enabled), "Teams-Automatik aktiv", t.Enabled, Source(t.Sources, nameof(t.Enabled)), Bool);
		Letter = new Setting<string>(nameof(t.Letter), "Laufwerksbuchstabe", t.Letter, Source(t.Sources, nameof(t.Letter)), Str);
		DisplayName = new Setting<string>(nameof(t.DisplayName), "Anzeigename", t.DisplayName, Source(t.Sources, nameof(t.DisplayName)), Str);
		// A null pattern is edited as an empty string, and both patterns are trimmed when saved.
		IncludePattern = new Setting<string>(nameof(t.IncludePattern), "Einschluss-Muster (regulärer Ausdruck, leer = alle Teams)", t.IncludePattern ?? "", Source(t.Sources, nameof(t.IncludePattern)), v => JsonValue.Create(v.Trim()));
		ExcludePattern = new Setting<string>(nameof(t.ExcludePattern), "Ausschluss-Muster (regulärer Ausdruck)", t.ExcludePattern ?? "", Source(t.Sources, nameof(t.ExcludePattern)), v => JsonValue.Create(v.Trim()));
		ExcludedGroupIds = new Setting<string>(nameof(t.ExcludedGroupIds), "Ausgeschlossene Gruppen-IDs (eine pro Zeile)", string.Join(Environment.NewLine, t.ExcludedGroupIds), Source(t.Sources, nameof(t.ExcludedGroupIds)),
			v => new JsonArray([.. v.Split(['\r', '\n', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => (JsonNode)JsonValue.Create(x))]));
		IncludeChannels = new Setting<bool>(nameof(t.IncludeChannels), "Private und freigegebene Kanäle einbinden", t.IncludeChannels, Source(t.Sources, nameof(t.IncludeChannels)), Bool);
		ShowArchived = new Setting<bool>(nameof(t.ShowArchived), "Archivierte Teams anzeigen (immer schreibgeschützt)", t.ShowArchived, Source(t.Sources, nameof(t.ShowArchived)), Bool);
		// The interval is edited as text, and Num converts it for saving.
		RefreshMinutes = new Setting<string>(nameof(t.RefreshMinutes), "Aktualisierungsintervall in Minuten (5–1440)", t.RefreshMinutes.ToString(), Source(t.Sources, nameof(t.RefreshMinutes)), Num);
		AccessMode = new Setting<int>(nameof(t.AccessMode), "Zugriffsmodus", t.AccessMode == LorvaLin.Drive.Core.Configuration.AccessMode.ReadOnly ? 1 : 0, Source(t.Sources, nameof(t.AccessMode)), v => JsonValue.Create(v == 1 ? "NurLesen" : "LesenSchreiben"));

		PreviewCommand = new AsyncCommand(PreviewAsync);
	}

	public Setting<bool> Enabled { get; }

	public Setting<string> Letter { get; }

	public Setting<string> DisplayName { get; }

	public Setting<string> IncludePattern { get; }

	public Setting<string> ExcludePattern { get; }

	public Setting<string> ExcludedGroupIds { get; }

	public Setting<bool> IncludeChannels { get; }

	public Setting<bool> ShowArchived { get; }

	public Setting<string> RefreshMinutes { get; }

	public Setting<int> AccessMode { get; }

	public override IEnumerable<ISetting> Settings => [Enabled, Letter, DisplayName, IncludePattern, ExcludePattern, ExcludedGroupIds, IncludeChannels, ShowArchived, RefreshMinutes, AccessMode];

	protected override string RefreshLetter => Letter.Value;

	// „Vorschau“ ist der Prüfschritt des Teams-Plugins: die Agentenlogik zeigt, welche Teams gefunden würden.
	public ICommand PreviewCommand { get; }

	public ObservableCollection<TeamPreviewRow> Preview { get; } = [];

	private async Task PreviewAsync()
	{
		// Clearing first means an aborted or failed preview leaves an empty table, not stale rows.
		Preview.Clear();
		if (!Main.HasConnection(out var blocked))
		{
			Message = blocked;
			return;
		}

		var (candidate, issues) = Main.Simulate();
		// The preview stops only when there are issues and no candidate; with a candidate, issues
		// are ignored.
		if (issues.Count > 0 && candidate is null)
		{
			Message = string.Join(" ", issues);
			return;
		}

		Message = "Teams werden gelesen …";
		try
		{
			var overviews = await Main.Checks().PreviewTeamsAsync(candidate!.Teams);

			foreach (var o in overviews)
			{
				Preview.Add(new TeamPreviewRow(o.TeamName, StateText(o.State, o.ReadOnly), o.FolderName ?? "", o.Reason, false));
				foreach (var ch in o.Channels)
				{
					// Channel rows are indented with four spaces and marked IsChannel. They take
					// their read-only flag from the parent team.
					Preview.Add(new TeamPreviewRow("    " + ch.Name + (ch.Kind == ChannelKindPrivate ? " (privat)" : ch.Kind == ChannelKindShared ? " (freigegeben)" : ""), StateText(ch.State, o.ReadOnly), ch.FolderName ?? "", ch.Reason, true));
				}
			}

			// Only team entries are counted as shown; channels are not included.
			var shown = overviews.Count(o => o.State == FileSystem.TeamEntryState.Shown);
			// The preview runs even when the automation is disabled, and a note is appended in
			// that case.
			var note = candidate.Teams.Enabled ? "" : " Hinweis: Die Teams-Automatik ist ausgeschaltet; die Vorschau zeigt, was beim Einschalten angezeigt würde.";
			Message = $"{overviews.Count} Teams gefunden, {shown} würden angezeigt. Ist eine Bibliothek zugleich über ein anderes Laufwerk eingebunden, nutzen beide dasselbe Journal und denselben Cache.{note}";
		}
		catch (Exception ex)
		{
			Message = $"Vorschau nicht möglich: {ex.Message}";
		}
	}

	/// <summary>
	/// Any state not listed here is shown as "Fehler".
	/// </summary>
	private static string StateText(FileSystem.TeamEntryState s, bool readOnly) => s switch
	{
		FileSystem.TeamEntryState.Shown => readOnly ? "Angezeigt (schreibgeschützt)" : "Angezeigt",
		FileSystem.TeamEntryState.Filtered => "Gefiltert",
		FileSystem.TeamEntryState.HiddenArchived => "Ausgeblendet",
		FileSystem.TeamEntryState.Duplicate => "Doppelt",
		FileSystem.TeamEntryState.OverLimit => "Über Höchstzahl",
		_ => "Fehler",
	};
}

/// <summary>
/// One table row of the Teams preview; IsChannel separates channel rows from team rows.
/// </summary>
public sealed record TeamPreviewRow(string Name, string State, string Folder, string Reason, bool IsChannel);
