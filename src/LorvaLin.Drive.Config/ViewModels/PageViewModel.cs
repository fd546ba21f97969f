using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows.Input;
using LorvaLin.Drive.Config.Services;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>Eine Seite der Einstellungen: Titel und Symbol in der Navigation, Meldungszeile und ihre Einstellungen.</summary>
public abstract class PageViewModel : ObservableObject
{
    private string _message = "";
    private string _refreshResult = "";

    protected PageViewModel(MainViewModel main, string title, string glyph)
    {
        Main = main;
        Title = title;
        Glyph = glyph;
        RefreshNowCommand = new AsyncCommand(RefreshNowAsync, () => !string.IsNullOrWhiteSpace(RefreshLetter));
    }

    public MainViewModel Main { get; }
    public string Title { get; }

    /// <summary>Symbol der Seite (Segoe Fluent Icons).</summary>
    public string Glyph { get; }

    public string Message { get => _message; set => SetProperty(ref _message, value); }

    /// <summary>Die Einstellungen der Seite, die gespeichert werden.</summary>
    public virtual IEnumerable<ISetting> Settings => [];

    /// <summary>Laufwerksbuchstabe, den „Jetzt aktualisieren“ neu abfragen lässt; null ohne eigenes Laufwerk.</summary>
    protected virtual string? RefreshLetter => null;

    /// <summary>„Jetzt aktualisieren“ der Leiste <see cref="Controls.RefreshNowBar"/>.</summary>
    public ICommand RefreshNowCommand { get; }

    public string RefreshResult { get => _refreshResult; private set => SetProperty(ref _refreshResult, value); }

    private async Task RefreshNowAsync()
    {
        var letter = MainViewModel.NormalizeLetter(RefreshLetter ?? "");
        RefreshResult = "Wird aktualisiert …";
        RefreshResult = await AgentClient.RefreshMappingsAsync(letter)
                        ?? "Der Agent läuft nicht; die Zuordnungen werden beim nächsten Start ermittelt.";
    }

    /// <summary>Die zulässigen Laufwerksbuchstaben D bis Z.</summary>
    public static IReadOnlyList<string> AllLetters { get; } =
        Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => ((char)c).ToString()).ToList();

    /// <summary>Herkunft einer Einstellung; ohne Eintrag der Standardwert.</summary>
    protected static string Source(IReadOnlyDictionary<string, string> sources, string key) =>
        sources.GetValueOrDefault(key, "Standard");

    protected static readonly Func<bool, JsonNode?> Bool = v => JsonValue.Create(v);

    protected static readonly Func<string, JsonNode?> Str = v => JsonValue.Create(v.Trim());

    /// <summary>Zahl als Text (während der Eingabe); eine gültige Zahl wird als Zahl geschrieben.</summary>
    protected static readonly Func<string, JsonNode?> Num = v =>
        int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? JsonValue.Create(n) : JsonValue.Create(v.Trim());
}
