/*
 * Edits the drive mappings held in the loaded agent configuration and turns them back into JSON.
 * DriveItem is one editable row. It maps its numeric access mode to the two JSON mode strings.
 * DrivesPage fills its rows from the loaded drives and keeps a serialized snapshot of them, so
 * that Changed can compare the current rows against it. Changing the selection refreshes the
 * offered letters and the conflict text. That text is checked against the other rows, the Teams
 * and OneDrive letters read through Main, and letters the system already uses.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows.Input;

using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.Config.ViewModels;

// Eine Zeile des Laufwerkseditors: Buchstabe, SharePoint-URL, Anzeigename und Zugriffsmodus.
public sealed class DriveItem : ObservableObject
{
	private string _letter = "";
	private string _url = "";
	private string _displayName = "";
	private int _accessMode;

	public string Letter { get => _letter; set => SetProperty(ref _letter, value); }

	public string Url { get => _url; set => SetProperty(ref _url, value); }

	public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }

	/// <summary>
	/// SetProperty returns true only on a real change, so AccessText is re-announced only when the
	/// mode actually differs.
	/// </summary>
	public int AccessMode { get => _accessMode; set { if (SetProperty(ref _accessMode, value)) OnPropertyChanged(nameof(AccessText)); } }

	/// <summary>
	/// Only 1 means read-only; 0 and any other value show and save as read-write.
	/// </summary>
	public string AccessText => AccessMode == 1 ? "Nur lesen" : "Lesen und Schreiben";

	public JsonObject ToJson()
	{
		var o = new JsonObject
		{
			["Letter"] = Letter,
			["Url"] = Url.Trim(),
		};

		// A blank display name leaves the key out entirely instead of writing an empty string.
		if (!string.IsNullOrWhiteSpace(DisplayName))
		{
			o["DisplayName"] = DisplayName.Trim();
		}

		o["AccessMode"] = AccessMode == 1 ? "NurLesen" : "LesenSchreiben";
		return o;
	}
}

// Zuordnungen verwalten: Buchstabe, SharePoint-URL, optionaler Anzeigename und Zugriffsmodus. Grundlage sind die
// in den Einstellungen bereits geladenen Zuordnungen; die URL liefert „Verbindung prüfen“ (Name und Versionierung).
public sealed class DrivesPage : PageViewModel
{
	private readonly string _original;

	public DrivesPage(MainViewModel main, AgentConfiguration config) : base(main, "Laufwerke", "\uEDA2")
	{
		// One drive sourced from "Richtlinie" is enough to lock the whole page. DriveSource comes
		// from the first drive only, or is "Standard" when there are no drives.
		IsPolicyManaged = config.Drives.Any(d => d.Source == "Richtlinie");
		DriveSource = config.Drives.FirstOrDefault()?.Source ?? "Standard";

		foreach (var d in config.Drives)
		{
			// Anything other than ReadOnly == false becomes mode 1, so a true value loads as
			// read-only.
			Drives.Add(new DriveItem { Letter = d.Letter, Url = d.Url, DisplayName = d.DisplayName ?? "", AccessMode = d.ReadOnly == false ? 0 : 1 });
		}

		// The snapshot must be taken after the loop fills the rows; otherwise every loaded
		// configuration would report Changed.
		_original = Serialize();

		AddCommand = new RelayCommand(Add, () => IsEditable);
		RemoveCommand = new RelayCommand(() => { if (Selected is not null) Drives.Remove(Selected); }, () => IsEditable && Selected is not null);
		// Checking needs only a selection, so it also works on policy-managed rows that cannot be
		// added or removed.
		CheckCommand = new AsyncCommand(CheckAsync, () => Selected is not null);
	}

	public ObservableCollection<DriveItem> Drives { get; } = new();

	public bool IsPolicyManaged { get; }

	public bool IsEditable => !IsPolicyManaged;

	public string DriveSource { get; }

	public string SourceText => IsPolicyManaged ? "Von der Organisation festgelegt (Gruppenrichtlinie, Benutzer): Es gelten nur die Laufwerksplätze der Gruppenrichtlinie; lokale Zuordnungen werden nicht verwendet." : Setting<string>.SourceLabel(DriveSource);

	private DriveItem? _selected;

	public DriveItem? Selected
	{
		get => _selected;
		set
		{
			if (SetProperty(ref _selected, value))
			{
				OnPropertyChanged(nameof(HasSelection));
				OnPropertyChanged(nameof(SelectableLetters));
				UpdateLetterInfo();
			}
		}
	}

	public bool HasSelection => Selected is not null;

	/// <summary>
	/// Serializes again on every read; order matters in the comparison, so reordering rows counts
	/// as a change.
	/// </summary>
	public bool Changed => Serialize() != _original;

	public ICommand AddCommand { get; }

	public ICommand RemoveCommand { get; }

	public ICommand CheckCommand { get; }

	// Buchstaben, die für den aktuell gewählten Platz in Frage kommen: der eigene Buchstabe bleibt wählbar, Fremdbelegungen
	// fallen weg.
	public IReadOnlyList<string> SelectableLetters
	{
		get
		{
			var used = Main.LettersInUseBySystem();
			var own = Main.OwnLetters();
			// A letter is offered if the system does not use it, if Main counts it as an own
			// letter, or if the selected row already holds it.
			return AllLetters.Where(l => !used.Contains(l) || own.Contains(l) || l == Selected?.Letter).ToList();
		}
	}

	private string _letterInfo = "";

	public string LetterInfo { get => _letterInfo; set => SetProperty(ref _letterInfo, value); }

	private string _editionInfo = "";

	public string EditionInfo { get => _editionInfo; set { if (SetProperty(ref _editionInfo, value)) OnPropertyChanged(nameof(HasEditionInfo)); } }

	public bool HasEditionInfo => EditionInfo.Length > 0;

	public void UpdateLetterInfo()
	{
		if (Selected is null)
		{
			LetterInfo = "";
			return;
		}

		var conflicts = new List<string>();
		// The selected row counts itself, so a duplicate exists only when more than one row
		// matches.
		if (Drives.Count(d => string.Equals(d.Letter, Selected.Letter, StringComparison.OrdinalIgnoreCase)) > 1)
		{
			conflicts.Add("ein anderer Laufwerksplatz");
		}

		if (Main.Teams.Enabled.Value && string.Equals(Main.Teams.Letter.Value, Selected.Letter, StringComparison.OrdinalIgnoreCase))
		{
			conflicts.Add("die Teams-Automatik (die Zuordnung hätte Vorrang)");
		}

		if (Main.OneDrive.Enabled.Value && string.Equals(Main.OneDrive.Letter.Value, Selected.Letter, StringComparison.OrdinalIgnoreCase))
		{
			conflicts.Add("das OneDrive-Laufwerk (die Zuordnung hätte Vorrang)");
		}

		// A system letter is a conflict only if Main does not list it among its own letters.
		if (Main.LettersInUseBySystem().Contains(Selected.Letter) && !Main.OwnLetters().Contains(Selected.Letter))
		{
			conflicts.Add("ein anderes Laufwerk dieser Sitzung (Netzlaufwerk, USB, SUBST)");
		}

		// Example: row T shares its letter with another row and with the enabled Teams letter,
		// giving "Konflikt: T: ist bereits belegt durch ein anderer Laufwerksplatz, die
		// Teams-Automatik (die Zuordnung hätte Vorrang).".
		LetterInfo = conflicts.Count == 0 ? "" : $"Konflikt: {Selected.Letter}: ist bereits belegt durch {string.Join(", ", conflicts)}.";
	}

	private void Add()
	{
		// The Teams and OneDrive letters are reserved even when those features are off, and the
		// matching ignores case.
		var used = Drives.Select(d => d.Letter).Concat(new[] { Main.Teams.Letter.Value, Main.OneDrive.Letter.Value }).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Walks the offered letters from the end and takes the first unreserved one. If none is
		// free it falls back to "S", even if S is taken.
		var letter = SelectableLetters.Reverse().FirstOrDefault(l => !used.Contains(l)) ?? "S";
		var item = new DriveItem { Letter = letter };
		Drives.Add(item);
		// Setting Selected also recomputes the offered letters and the conflict text for the new
		// row.
		Selected = item;
	}

	// „Verbindung prüfen“: die Site-URL wird gegen SharePoint aufgelöst; Name, Versionierung und Schreibrechte
	// erscheinen direkt in der Maske. Ein leerer Anzeigename wird mit dem Bibliotheksnamen vorbelegt.
	private async Task CheckAsync()
	{
		if (Selected is null)
		{
			return;
		}

		var issues = new List<string>();
		// Validate is given the placeholder slot 1 and the label "Prüfung". A null result means
		// the row is invalid, and that slot prefix is then stripped from each message.
		if (Policy.ConfigurationLoader.Validate(1, Selected.Letter, Selected.Url, null, Core.Configuration.AccessMode.ReadWrite, "Prüfung", issues) is null)
		{
			Message = string.Join(" ", issues).Replace($"Laufwerksplatz 1 (Prüfung): ", "", StringComparison.Ordinal);
			return;
		}

		if (!Main.HasConnection(out var blocked))
		{
			Message = blocked;
			return;
		}

		Message = "Wird geprüft …";
		try
		{
			var result = await Main.Checks().CheckUrlAsync(Selected.Url);
			Message = $"Website: {result.SiteUrl}\nBibliothek: {result.Library}\nOrdner: {result.Folder}\nVersionierung: {result.Versioning}\nEigene Schreibrechte: {result.Write}\nDrive-ID: {result.DriveId}";
			// Only an empty display name is prefilled with the library name; a user-entered name
			// is kept.
			if (string.IsNullOrWhiteSpace(Selected.DisplayName))
			{
				Selected.DisplayName = result.Library;
			}
		}
		catch (Exception ex)
		{
			Message = $"Die URL konnte nicht aufgelöst werden: {ex.Message}";
		}
	}

	/// <summary>
	/// Compact per-row JSON joined with "|" gives a plain string that Changed can compare.
	/// </summary>
	private string Serialize() => string.Join("|", Drives.Select(d => d.ToJson().ToJsonString()));

	public JsonArray ToJson() => new([.. Drives.Select(d => (JsonNode)d.ToJson())]);
}
