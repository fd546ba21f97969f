/*
 * Lets a configuration UI edit site-search settings and list-drive entries, turning each edited
 * value into JSON. SiteSearchPage builds one Setting per field of SiteSearchSettings and shows the
 * site-type bit mask as three booleans. Its preview command checks the connection, asks Main for a
 * simulated configuration, and fills Preview, Counters and Message from the site listing.
 * ListInstance holds one list entry as editable text, writes it with ToJson, and ToSettings passes
 * that JSON through ConfigurationLoader.ValidateList, which collects errors.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows.Input;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.Policy;
using System.Windows.Media;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>Eine Zeile der Sammlung-Vorschau (schreibgeschützt).</summary>
public sealed record CollectionPreviewRow(
    string Name,
    string Kind,
    string State,
    string Folder,
    string Reason,
    bool IsChild,
    Brush Brush);

/// <summary>
/// Turns overview entries into read-only preview rows; the two brushes are static, so every row
/// shares the same instances.
/// </summary>
internal static class PreviewRows
{
    /// <summary>
    /// Brush for rows whose state is Shown.
    /// </summary>
    public static readonly Brush Ok =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 138, 60));

    /// <summary>
    /// Brush for rows whose state is Error.
    /// </summary>
    public static readonly Brush Bad =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(196, 43, 28));
    /// <summary>
    /// Any state not listed here, Error included, shows as "Fehler".
    /// </summary>
    public static string StateText(TeamEntryState s) => s switch
    {
        TeamEntryState.Shown => "Angezeigt",
        TeamEntryState.HiddenArchived => "Ausgeblendet",
        TeamEntryState.Filtered => "Gefiltert",
        TeamEntryState.Duplicate => "Doppelt",
        TeamEntryState.OverLimit => "Über Höchstzahl",
        _ => "Fehler"
    };

    /// <summary>
    /// Child names get four leading spaces. The folder gets a "letter:\" prefix only when a letter
    /// is given, and is empty when FolderName is null. Reason column: an empty Reason shows Origin;
    /// if Reason equals Origin or Origin is empty, Reason alone; otherwise both, e.g. Reason
    /// "Filter" and Origin "Muster" give "Filter · Muster". Shown rows are green, Error rows red,
    /// all others gray.
    /// </summary>
    public static CollectionPreviewRow From(CollectionEntryOverview e, string? letter) => new(
        (e.IsChild ? "    " : "") + e.Name,
        e.Kind,
        StateText(e.State),
        e.FolderName == null ? "" : (letter is null ? "" : letter + ":\\") + e.FolderName,
        string.IsNullOrEmpty(e.Reason) ? e.Origin
            : (e.Reason == e.Origin || e.Origin.Length == 0 ? e.Reason : e.Reason + " · " + e.Origin),
        e.IsChild,
        e.State == TeamEntryState.Shown ? Ok : (e.State == TeamEntryState.Error ? Bad : Brushes.Gray));
}

/// <summary>Website-Suche: Filter, Anzeigename/Buchstabe, Einblenden/Ausblenden über Berechtigung,
/// dazu eine Vorschau der sichtbaren Websites.</summary>
public sealed class SiteSearchPage : PageViewModel
{
    /// <summary>
    /// Cleared and refilled on each preview run.
    /// </summary>
    public ObservableCollection<CollectionPreviewRow> Preview { get; } = [];
    private string _counters = "";

    /// <summary>
    /// Each Setting gets its key, label, current value, the source recorded in s.Sources, and a
    /// converter from the edited value to JSON.
    /// </summary>
    public SiteSearchPage(MainViewModel main, SiteSearchSettings s) : base(main, "Website-Suche", "\uE774")
    {
        Enabled = new("Enabled", "Website-Suche aktiv", s.Enabled, Source(s.Sources, "Enabled"), Bool);
        Letter = new("Letter", "Laufwerksbuchstabe", s.Letter, Source(s.Sources, "Letter"), Str);
        DisplayName = new("DisplayName", "Anzeigename", s.DisplayName, Source(s.Sources, "DisplayName"), Str);
        // Access mode is edited as an index: 1 is read-only and 0 is read-write; the converter
        // writes the matching German name.
        AccessMode = new("AccessMode", "Zugriffsmodus", s.AccessMode == Core.Configuration.AccessMode.ReadOnly ? 1 : 0,
            Source(s.Sources, "AccessMode"), v => JsonValue.Create(v == 1 ? "NurLesen" : "LesenSchreiben"));
        // The site-type flags are edited as one integer mask and written as a number.
        SiteTypes = new("SiteTypes", "Websitetypen", (int)s.SiteTypes,
            Source(s.Sources, "SiteTypes"), v => JsonValue.Create(v));
        // Patterns are edited as one text with one pattern per line, and Patterns splits them back
        // into an array.
        IncludePatterns = new("IncludePatterns", "Einschließen-Muster (eines pro Zeile, Platzhalter *, leer = alle)",
            string.Join(Environment.NewLine, s.IncludePatterns),
            Source(s.Sources, "IncludePatterns"), Patterns);
        ExcludePatterns = new("ExcludePatterns", "Ausschließen-Muster (eines pro Zeile, Platzhalter *)",
            string.Join(Environment.NewLine, s.ExcludePatterns),
            Source(s.Sources, "ExcludePatterns"), Patterns);
        // Numbers are edited as invariant-culture text.
        MaxSites = new("MaxSites", "Höchstzahl der Websites (1–1000)",
            s.MaxSites.ToString(CultureInfo.InvariantCulture), Source(s.Sources, "MaxSites"), Num);
        RefreshMinutes = new("RefreshMinutes", "Aktualisierungsintervall in Minuten (5–1440)",
            s.RefreshMinutes.ToString(CultureInfo.InvariantCulture), Source(s.Sources, "RefreshMinutes"), Num);
        // Index 1 writes "AlleBibliotheken" and any other value writes "Standardbibliothek"; the
        // index follows the order of LibraryModes.
        LibraryMode = new("LibraryMode", "Bibliotheken je Website", (int)s.LibraryMode,
            Source(s.Sources, "LibraryMode"), v => JsonValue.Create(v == 1 ? "AlleBibliotheken" : "Standardbibliothek"));
        HideWithoutMembership = new("HideWithoutMembership",
            "Websites ohne eigene Mitgliedschaft ausblenden", s.HideWithoutMembership,
            Source(s.Sources, "HideWithoutMembership"), Bool);
        // Reacts only to changes of the mask's Value, so the three checkbox properties are re-read
        // whenever the mask changes, including through Flag.
        SiteTypes.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != "Value")
                return;
            OnPropertyChanged(nameof(TypeTeam));
            OnPropertyChanged(nameof(TypeCommunication));
            OnPropertyChanged(nameof(TypeClassic));
        };
        // The command runs PreviewAsync.
        PreviewCommand = new AsyncCommand(() => PreviewAsync());
    }

    /// <summary>
    /// Splits on CR, LF and ';', trims each piece and drops empty ones. For example, "a*\r\n\r\nb;
    /// c" becomes ["a*","b","c"], and empty text becomes an empty array.
    /// </summary>
    private static JsonNode Patterns(string v) => new JsonArray(v.Split(
        ['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(x => (JsonNode)JsonValue.Create(x)).ToArray());

    /// <summary>
    /// Position 0 and 1 match LibraryMode values 0 and 1.
    /// </summary>
    public static IReadOnlyList<string> LibraryModes { get; } =
        ["Nur Standardbibliothek", "Alle Bibliotheken als Unterordner"];

    public Setting<bool> Enabled { get; }
    public Setting<string> Letter { get; }
    public Setting<string> DisplayName { get; }
    public Setting<int> AccessMode { get; }
    public Setting<int> SiteTypes { get; }
    public Setting<string> IncludePatterns { get; }
    public Setting<string> ExcludePatterns { get; }
    public Setting<string> MaxSites { get; }
    public Setting<string> RefreshMinutes { get; }
    public Setting<int> LibraryMode { get; }
    public Setting<bool> HideWithoutMembership { get; }

    /// <summary>
    /// Sets or clears only this flag's bit, so the other site types stay as they were. Assigning
    /// Value triggers the handler that refreshes the three booleans.
    /// </summary>
    private void Flag(SiteTypes flag, bool on)
        => SiteTypes.Value = on ? SiteTypes.Value | (int)flag : SiteTypes.Value & ~(int)flag;
    public bool TypeTeam { get => (SiteTypes.Value & (int)Core.Configuration.SiteTypes.Team) != 0; set => Flag(Core.Configuration.SiteTypes.Team, value); }
    public bool TypeCommunication { get => (SiteTypes.Value & (int)Core.Configuration.SiteTypes.Communication) != 0; set => Flag(Core.Configuration.SiteTypes.Communication, value); }
    public bool TypeClassic { get => (SiteTypes.Value & (int)Core.Configuration.SiteTypes.Classic) != 0; set => Flag(Core.Configuration.SiteTypes.Classic, value); }

    public override IEnumerable<ISetting> Settings =>
        [Enabled, Letter, DisplayName, AccessMode, SiteTypes, HideWithoutMembership,
         IncludePatterns, ExcludePatterns, MaxSites, RefreshMinutes, LibraryMode];

    protected override string? RefreshLetter => Letter.Value;
    public ICommand PreviewCommand { get; }

    /// <summary>
    /// Set only by PreviewAsync; the summary line for the last preview.
    /// </summary>
    public string Counters
    {
        get => _counters;
        private set => SetProperty(ref _counters, value);
    }

    /// <summary>Führt die Auflistung mit dem angemeldeten Benutzer durch — dasselbe Ergebnis, das der
    /// Agent im Dateimanager zeigen würde (Voraussetzung: Verbindung).</summary>
    private async Task PreviewAsync()
    {
        // Cleared first so no rows or counts from an earlier run remain after an early return.
        Preview.Clear();
        Counters = "";
        // Without a connection, the blocking reason is shown and nothing is listed.
        if (!Main.HasConnection(out var blocked))
        {
            Message = blocked;
            return;
        }
        // The preview uses the simulated configuration, not the raw page fields. With no
        // candidate, its errors are joined with spaces into the message.
        var (candidate, errors) = Main.Simulate();
        if (candidate == null)
        {
            Message = string.Join(" ", errors);
            return;
        }
        Message = "Websites werden gesucht (als angemeldeter Benutzer) …";
        try
        {
            // Not cancellable; it runs until the listing finishes or throws.
            var preview = await Main.Checks().PreviewSitesAsync(candidate.SiteSearch, CancellationToken.None);
            foreach (var entry in preview.Overview)
            {
                // The drive letter comes from the candidate configuration.
                Preview.Add(PreviewRows.From(entry, candidate.SiteSearch.Letter));
            }
            // The membership figure is appended only when the candidate hides sites without
            // membership.
            Counters = $"{preview.Found} gefunden / {preview.Hidden} ausgeblendet / {preview.Shown} angezeigt"
                + (candidate.SiteSearch.HideWithoutMembership
                    ? $" · davon ohne eigene Mitgliedschaft ausgeblendet: {preview.HiddenWithoutMembership}" : "");
            // The red-row hint appears only if some entry has state Error, and the disabled hint
            // only when site search is off.
            Message = "Diese Ordner würden auf " + candidate.SiteSearch.Letter + ": entstehen (gleiche Suche, gleiche Filter und gleiche Namen wie im Agent)."
                + (preview.Overview.Any(o => o.State == TeamEntryState.Error) ? " Rot: Bibliothek nicht auflösbar (Grund in der Zeile)." : "")
                + (candidate.SiteSearch.Enabled ? "" : " Hinweis: Die Website-Suche ist ausgeschaltet; die Vorschau zeigt, was beim Einschalten entstünde.");
        }
        catch (Exception ex)
        {
            // Any failure ends up as text; rows added before the exception stay in Preview.
            Message = "Vorschau nicht möglich: " + ex.Message;
        }
    }
}

/// <summary>Eine konfigurierte SharePoint-Liste als Laufwerkseintrag (entspricht der Validierung im Agent).</summary>
public sealed class ListInstance : ObservableObject
{
    /// <summary>
    /// Defaults for a new entry: letter R, title field "Title", and 60 minutes as invariant text.
    /// </summary>
    private string _letter = "R";
    private string _siteUrl = "";
    private string _list = "";
    private string _personField = "";
    private string _urlField = "";
    private string _titleField = "Title";
    private string _extraCaml = "";
    private string _displayName = "";
    private int _accessMode = 0;
    private string _refreshMinutes = 60.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Setters turn null into an empty string and raise the dependent Summary, Label or AccessText
    /// notifications only when the value actually changed.
    /// </summary>
    public string Letter { get => _letter; set { if (SetProperty(ref _letter, value ?? "")) OnPropertyChanged(nameof(Summary)); } }
    public string SiteUrl { get => _siteUrl; set { if (SetProperty(ref _siteUrl, value ?? "")) OnPropertyChanged(nameof(Summary)); } }
    public string List { get => _list; set { if (SetProperty(ref _list, value ?? "")) { OnPropertyChanged(nameof(Label)); OnPropertyChanged(nameof(Summary)); } } }
    public string PersonField { get => _personField; set { if (SetProperty(ref _personField, value ?? "")) OnPropertyChanged(nameof(Summary)); } }
    public string UrlField { get => _urlField; set { if (SetProperty(ref _urlField, value ?? "")) OnPropertyChanged(nameof(Summary)); } }
    public string TitleField { get => _titleField; set => SetProperty(ref _titleField, value ?? ""); }
    public string ExtraCaml { get => _extraCaml; set => SetProperty(ref _extraCaml, value ?? ""); }
    public string DisplayName { get => _displayName; set { if (SetProperty(ref _displayName, value ?? "")) OnPropertyChanged(nameof(Label)); } }
    public int AccessMode { get => _accessMode; set { if (SetProperty(ref _accessMode, value)) OnPropertyChanged(nameof(AccessText)); } }
    public string RefreshMinutes { get => _refreshMinutes; set => SetProperty(ref _refreshMinutes, value ?? ""); }

    /// <summary>Anzeigename für den Baum: der vergebene Name, sonst der SharePoint-Listenname.</summary>
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? List : DisplayName;
    public string AccessText => AccessMode == 1 ? "Nur lesen" : "Lesen und Schreiben";
    public string Summary => $"{SiteUrl} › {List} · Person {PersonField} · URL {UrlField}";

    /// <summary>
    /// Null ExtraCaml and DisplayName become empty text, and read-only maps to access index 1.
    /// </summary>
    public static ListInstance From(ListSourceSettings l) => new()
    {
        Letter = l.Letter,
        SiteUrl = l.SiteUrl,
        List = l.List,
        PersonField = l.PersonField,
        UrlField = l.UrlField,
        TitleField = l.TitleField,
        ExtraCaml = l.ExtraCaml ?? "",
        DisplayName = l.DisplayName ?? "",
        AccessMode = l.AccessMode == Core.Configuration.AccessMode.ReadOnly ? 1 : 0,
        RefreshMinutes = l.RefreshMinutes.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Field-by-field copy; because these fields are strings and an int, editing the copy's
    /// properties leaves the original's values unchanged.
    /// </summary>
    public ListInstance Clone() => (ListInstance)MemberwiseClone();

    /// <summary>Schreibt diese Instanz über eine bestehende.</summary>
    public void CopyTo(ListInstance t)
    {
        // Assigns through the target's setters, so the target raises its own change notifications.
        t.Letter = Letter;
        t.SiteUrl = SiteUrl;
        t.List = List;
        t.PersonField = PersonField;
        t.UrlField = UrlField;
        t.TitleField = TitleField;
        t.ExtraCaml = ExtraCaml;
        t.DisplayName = DisplayName;
        t.AccessMode = AccessMode;
        t.RefreshMinutes = RefreshMinutes;
    }

    public JsonObject ToJson()
    {
        // Letter is written as entered, while the other required fields are trimmed.
        var o = new JsonObject
        {
            ["Letter"] = Letter,
            ["SiteUrl"] = SiteUrl.Trim(),
            ["List"] = List.Trim(),
            ["PersonField"] = PersonField.Trim(),
            ["UrlField"] = UrlField.Trim(),
        };
        // TitleField is left out when it is blank or is exactly "Title".
        if (!string.IsNullOrWhiteSpace(TitleField) && TitleField.Trim() != "Title")
        {
            o["TitleField"] = TitleField.Trim();
        }
        if (!string.IsNullOrWhiteSpace(ExtraCaml))
        {
            o["ExtraCaml"] = ExtraCaml.Trim();
        }
        if (!string.IsNullOrWhiteSpace(DisplayName))
        {
            o["DisplayName"] = DisplayName.Trim();
        }
        // Der Zugriffsmodus wird immer mitgeschrieben.
        o["AccessMode"] = AccessMode == 1 ? "NurLesen" : "LesenSchreiben";
        // A refresh interval that parses is written as a number; otherwise the trimmed text is
        // kept for ValidateList to judge.
        o["RefreshMinutes"] = int.TryParse(RefreshMinutes.Trim(), out var r)
            ? JsonValue.Create(r) : JsonValue.Create(RefreshMinutes.Trim());
        return o;
    }

    /// <summary>Dieselbe Prüfung wie im Agent (ConfigurationLoader.ValidateList).</summary>
    public ListSourceSettings? ToSettings(int slot, List<string> errors)
    {
        // The validator reads fields through a lookup on this JSON. A string value yields the
        // string, an int yields the int, and a missing key or a non-value node yields null.
        var o = ToJson();
        return ConfigurationLoader.ValidateList(
            slot,
            // Zahl oder Zeichenkette.
            name => (o[name] as JsonValue) is { } v
                ? v.TryGetValue<string>(out var s) ? (object?)s : v.TryGetValue<int>(out var i) ? i : null
                : null,
            "Benutzerkonfiguration",
            errors);
    }
}
