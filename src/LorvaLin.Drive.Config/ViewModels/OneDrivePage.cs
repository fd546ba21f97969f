/*
 * Holds the OneDrive drive settings for editing. Each of the five values is wrapped in a Setting
 * with its label, loaded value, source and a converter to JSON, and Settings lists them for the
 * base page. Example renders a sample display name from the current template.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.Config.ViewModels;

// OneDrive-Einbindung: der eigene Tresor als Laufwerk. Die Platzvariablen ersetzt der Agent beim Start je Konto; das
// Beispiel zeigt die eingestellte Anzeigeform.
public sealed class OneDrivePage : PageViewModel
{
	public static IReadOnlyList<string> SyncClientModes { get; } = ["Warnen (Hinweis im Tray)", "Nicht einbinden", "Ignorieren"];

	public OneDrivePage(MainViewModel main, OneDriveSettings o) : base(main, "OneDrive", "\uE753")
	{
		Enabled = new Setting<bool>(nameof(o.Enabled), "OneDrive-Laufwerk aktiv", o.Enabled, Source(o.Sources, nameof(o.Enabled)), Bool);
		Letter = new Setting<string>(nameof(o.Letter), "Laufwerksbuchstabe", o.Letter, Source(o.Sources, nameof(o.Letter)), Str);
		// The key is "DisplayName" although the value is loaded from DisplayNameTemplate.
		DisplayName = new Setting<string>("DisplayName", "Anzeigename ({DisplayName} = Anzeigename, {UPN} = Anmeldename)", o.DisplayNameTemplate, Source(o.Sources, "DisplayName"), Str);
		AccessMode = new Setting<int>(nameof(o.AccessMode), "Zugriffsmodus", o.AccessMode == LorvaLin.Drive.Core.Configuration.AccessMode.ReadOnly ? 1 : 0, Source(o.Sources, nameof(o.AccessMode)), v => JsonValue.Create(v == 1 ? "NurLesen" : "LesenSchreiben"));
		// The index follows SyncClientModes: 0 Warnen, 1 NichtEinbinden, 2 Ignorieren. Any other
		// value saves as "Warnen".
		SyncClientMode = new Setting<int>(nameof(o.SyncClientMode), "Verhalten, wenn der OneDrive-Client dasselbe Konto synchronisiert", (int)o.SyncClientMode, Source(o.Sources, nameof(o.SyncClientMode)), v => JsonValue.Create(v switch { 1 => "NichtEinbinden", 2 => "Ignorieren", _ => "Warnen" }));

		// Example is computed, so a change to the template has to be forwarded for the sample text
		// to refresh.
		DisplayName.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Example));
	}

	public Setting<bool> Enabled { get; }

	public Setting<string> Letter { get; }

	public Setting<string> DisplayName { get; }

	public Setting<int> AccessMode { get; }

	public Setting<int> SyncClientMode { get; }

	public override IEnumerable<ISetting> Settings => [Enabled, Letter, DisplayName, AccessMode, SyncClientMode];

	protected override string RefreshLetter => Letter.Value;

	public string Example => $"Beispiel: {OneDriveSettings.FormatDisplayName(DisplayName.Value, "Max Muster", "max.muster@beispiel.example")}";
}
