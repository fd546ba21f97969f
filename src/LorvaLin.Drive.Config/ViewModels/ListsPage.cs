using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows.Input;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>
/// SharePoint-Listen: die eingerichteten Listen-Laufwerke und ein Assistent in fünf Schritten –
/// 1. Website auflösen, 2. Liste wählen, 3. Personen-, URL- und Titelspalte, 4. Zusatzfilter (CAML) prüfen,
/// 5. Buchstabe, Vorschau und übernehmen.
/// </summary>
public sealed class ListsPage : PageViewModel
{
    private readonly string _original;
    private ListInstance _draft = new();
    private ListInstance? _editing;
    private ListInstance? _selected;
    private RemoteList? _selectedList;
    private int _step;
    private string _stepMessage = "";
    private string _siteTitle = "";
    private string _camlMessage = "";
    private string _viewXml = "";

    public ListsPage(MainViewModel main, IReadOnlyList<ListSourceSettings> lists) : base(main, "SharePoint-Listen", "\uE8FD")
    {
        IsPolicyManaged = lists.Any(l => ConfigurationLoader.IsPolicy(l.Source));
        foreach (var l in lists)
            Instances.Add(ListInstance.From(l));
        _original = Serialize();

        AddCommand = new RelayCommand(() => Start(new ListInstance { Letter = FreeLetter() }, null), () => IsEditable);
        EditCommand = new RelayCommand(() => Start(Selected!.Clone(), Selected), () => IsEditable && Selected is not null);
        RemoveCommand = new RelayCommand(() => Instances.Remove(Selected!), () => IsEditable && Selected is not null);
        NextCommand = new AsyncCommand(NextAsync, () => Step is > 0 and < 5);
        BackCommand = new RelayCommand(() => { StepMessage = ""; Step--; }, () => Step > 1);
        CancelCommand = new RelayCommand(() => Step = 0, () => Step > 0);
        CheckCamlCommand = new RelayCommand(CheckCaml, () => Step >= 4);
        PreviewCommand = new AsyncCommand(PreviewAsync, () => Step == 5);
        ApplyCommand = new RelayCommand(Apply, () => Step == 5);
    }

    public bool IsPolicyManaged { get; }
    public bool IsEditable => !IsPolicyManaged;
    public bool Changed => Serialize() != _original;

    public string SourceText => IsPolicyManaged
        ? "Von der Organisation festgelegt (Gruppenrichtlinie, Benutzer): Es gelten nur die Listenplätze der Gruppenrichtlinie."
        : "Lokal (Benutzerkonfiguration)";

    public ObservableCollection<ListInstance> Instances { get; } = [];
    public ListInstance? Selected { get => _selected; set => SetProperty(ref _selected, value); }

    public ObservableCollection<CollectionPreviewRow> Preview { get; } = [];

    public ICommand AddCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CheckCamlCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand ApplyCommand { get; }

    // ------------------------------------------------------------- Assistent

    /// <summary>Die Liste, die der Assistent bearbeitet.</summary>
    public ListInstance Draft { get => _draft; private set => SetProperty(ref _draft, value); }

    /// <summary>Schritt 1 bis 5 des Assistenten; 0 = geschlossen.</summary>
    public int Step
    {
        get => _step;
        private set
        {
            if (SetProperty(ref _step, value))
                OnPropertyChanged(nameof(IsWizardOpen));
        }
    }

    public bool IsWizardOpen => Step > 0;
    public string StepMessage { get => _stepMessage; private set => SetProperty(ref _stepMessage, value); }
    public string SiteTitle { get => _siteTitle; private set => SetProperty(ref _siteTitle, value); }
    public string CamlMessage { get => _camlMessage; private set => SetProperty(ref _camlMessage, value); }

    /// <summary>Die CAML-Abfrage, die der Agent absetzt.</summary>
    public string ViewXml { get => _viewXml; private set => SetProperty(ref _viewXml, value); }

    public ObservableCollection<RemoteList> Lists { get; } = [];
    public RemoteList? SelectedList { get => _selectedList; set => SetProperty(ref _selectedList, value); }
    public ObservableCollection<RemoteListField> PersonFields { get; } = [];
    public ObservableCollection<RemoteListField> UrlFields { get; } = [];
    public ObservableCollection<RemoteListField> TitleFields { get; } = [];

    private void Start(ListInstance draft, ListInstance? editing)
    {
        Draft = draft;
        _editing = editing;
        Lists.Clear();
        PersonFields.Clear();
        UrlFields.Clear();
        TitleFields.Clear();
        Preview.Clear();
        SiteTitle = StepMessage = CamlMessage = ViewXml = Message = "";
        Step = 1;
    }

    private string FreeLetter()
    {
        var planned = Main.PlannedLetters();
        return AllLetters.Reverse().FirstOrDefault(l => !planned.Contains(l)) ?? "R";
    }

    private async Task NextAsync()
    {
        if (Step == 1 && !Main.HasConnection(out var blocked))
        {
            StepMessage = blocked;
            return;
        }
        try
        {
            switch (Step)
            {
                case 1:
                    StepMessage = "Website wird gelesen …";
                    SiteTitle = await Main.Checks().SiteTitleAsync(Draft.SiteUrl.Trim());
                    Lists.Clear();
                    foreach (var l in await Main.Checks().ListsAsync(Draft.SiteUrl.Trim()))
                        Lists.Add(l);
                    SelectedList = Lists.FirstOrDefault(l => string.Equals(l.Title, Draft.List, StringComparison.CurrentCultureIgnoreCase));
                    Step = 2;
                    StepMessage = $"Website „{SiteTitle}“: {Lists.Count} Listen. Bitte die Liste wählen.";
                    break;
                case 2:
                    if (SelectedList is null) { StepMessage = "Bitte eine Liste wählen."; return; }
                    StepMessage = "Spalten werden gelesen …";
                    Draft.List = SelectedList.Title;
                    var fields = await Main.Checks().FieldsAsync(Draft.SiteUrl.Trim(), SelectedList.Id);
                    Fill(PersonFields, fields.Where(f => f.IsPerson));
                    Fill(UrlFields, fields.Where(f => f.IsUrlCandidate));
                    Fill(TitleFields, fields.Where(f => f.IsTitleCandidate));
                    Step = 3;
                    StepMessage = PersonFields.Count == 0
                        ? $"Die Liste „{SelectedList.Title}“ hat keine Person-oder-Gruppe-Spalte; sie eignet sich nicht als Listen-Laufwerk."
                        : "Bitte die Personenspalte (wer den Ordner sieht), die URL-Spalte (Ziel des Ordners) und die Titelspalte (Ordnername) wählen.";
                    break;
                case 3:
                    if (Draft.PersonField.Length == 0 || Draft.UrlField.Length == 0)
                    { StepMessage = "Bitte Personen- und URL-Spalte wählen."; return; }
                    Step = 4;
                    StepMessage = "Optional: Zusatzfilter (CAML), z. B. <Eq><FieldRef Name='Status'/><Value Type='Text'>Aktiv</Value></Eq>.";
                    break;
                case 4:
                    if (CamlFilter.Validate(Draft.ExtraCaml) is { } error) { CamlMessage = "Zusatzfilter ungültig: " + error; return; }
                    Step = 5;
                    StepMessage = "Laufwerksbuchstabe und Anzeigename wählen, Vorschau ansehen und übernehmen.";
                    break;
            }
        }
        catch (Exception e)
        {
            StepMessage = "Nicht möglich: " + e.Message;
        }
    }

    private static void Fill(ObservableCollection<RemoteListField> target, IEnumerable<RemoteListField> fields)
    {
        target.Clear();
        foreach (var f in fields) target.Add(f);
    }

    private void CheckCaml()
    {
        var error = CamlFilter.Validate(Draft.ExtraCaml);
        CamlMessage = error is null
            ? (string.IsNullOrWhiteSpace(Draft.ExtraCaml) ? "Kein Zusatzfilter: alle Einträge mit dem Benutzer in der Personenspalte." : "Zusatzfilter gültig.")
            : "Zusatzfilter ungültig: " + error;
        if (error is null)
            ViewXml = CamlFilter.BuildViewXml(Draft.PersonField,
                PersonFields.FirstOrDefault(f => f.InternalName == Draft.PersonField)?.IsMultiPerson == true,
                Draft.ExtraCaml, ["ID", Draft.TitleField, Draft.UrlField]);
    }

    private async Task PreviewAsync()
    {
        Preview.Clear();
        var errors = new List<string>();
        if (Draft.ToSettings(1, errors) is not { } list)
        {
            Message = string.Join(" ", errors);
            return;
        }
        Message = "Einträge werden abgefragt (als angemeldeter Benutzer) …";
        try
        {
            var (overview, viewXml) = await Main.Checks().PreviewListAsync(list);
            ViewXml = viewXml;
            foreach (var entry in overview)
                Preview.Add(PreviewRows.From(entry, list.Letter));
            Message = $"Vorschau: {overview.Count(e => e.State == TeamEntryState.Shown)} von {overview.Count} Einträgen würden auf {list.Letter}: angezeigt (gleiche Abfrage wie im Agent).";
        }
        catch (Exception e)
        {
            Message = "Vorschau nicht möglich: " + e.Message;
        }
    }

    private void Apply()
    {
        var errors = new List<string>();
        if (Draft.ToSettings(1, errors) is null)
        {
            Message = string.Join(" ", errors).Replace("die Liste wird nicht eingebunden", "bitte korrigieren", StringComparison.Ordinal);
            return;
        }
        var letter = MainViewModel.NormalizeLetter(Draft.Letter);
        if (Main.PlannedLetterOwner(letter, _editing) is { } owner)
        {
            Message = $"Der Buchstabe {letter}: ist bereits vergeben ({owner}).";
            return;
        }
        Draft.Letter = letter;
        if (_editing is not null) Draft.CopyTo(_editing);
        else Instances.Add(Draft);
        Step = 0;
        Message = $"Liste „{Draft.Label}“ als {letter}: übernommen. Wirksam nach „Speichern und übernehmen“.";
    }

    private string Serialize() => string.Join("|", Instances.Select(i => i.ToJson().ToJsonString()));

    public JsonNode ToJson() => new JsonArray([.. Instances.Select(i => (JsonNode)i.ToJson())]);
}
