using System.Text.Json.Nodes;
using System.Windows.Input;

using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>Ein Feld der allgemeinen Einstellungsseiten: eine Einstellung aus
/// <see cref="SettingCatalog"/> samt aktuellem Wert — der Typ setzt den Editor.</summary>
public sealed class CatalogField : ObservableObject
{
    /// <summary>
    /// Exactly one of Toggle, Choice or Text is set, matching def.Kind, and Setting always refers
    /// to that one instance.
    /// </summary>
    public CatalogField(SettingDefinition def, MachineSettings m)
    {
        Def = def;
        // Settings without an entry in Sources are labelled as coming from "Standard".
        var source = m.Sources.GetValueOrDefault(def.Key, "Standard");
        var current = SettingCatalog.Current(def, m);

        switch (def.Kind)
        {
            case SettingKind.Toggle:
                // Current must return a bool for Toggle and an int for Choice, or the cast throws
                // here.
                Toggle = new Setting<bool>(def.Key, def.Label, (bool)current, source,
                    v => SettingCatalog.ToJson(def, v));
                Setting = Toggle;
                break;
            case SettingKind.Choice:
                Choice = new Setting<int>(def.Key, def.Label, (int)current, source,
                    v => SettingCatalog.ToJson(def, v));
                Setting = Choice;
                break;
            // Number and any other kind are edited as text, formatted with the invariant culture
            // so a decimal point is used regardless of locale.
            default:
                Text = new Setting<string>(def.Key, def.Label,
                    Convert.ToString(current, System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    source, v => SettingCatalog.ToJson(def, v));
                Setting = Text;
                break;
        }

        ((ObservableObject)Setting).PropertyChanged += (_, e) =>
        {
            // Only value changes trigger revalidation; other notifications from the setting are
            // ignored.
            if (e.PropertyName != nameof(Setting<int>.Value))
                return;
            Validate();
            // IsDefault is computed, so bindings learn of its change only through this explicit
            // notification.
            OnPropertyChanged(nameof(IsDefault));
        };
        // Reset is offered only while the field is editable and differs from its default.
        ResetCommand = new RelayCommand(ResetToDefault, () => Setting.IsEditable && !IsDefault);
        // Validates once up front so an invalid loaded value shows its error immediately.
        Validate();
    }

    // ---------------------------------------------------------------------------
    // Definition und Datenquelle der Kachel
    // ---------------------------------------------------------------------------

    public SettingDefinition Def { get; }

    /// <summary>Der gemeinsame Editor-Typ der Kachel.</summary>
    public ISetting Setting { get; }

    /// <summary>
    /// Only the property matching Def.Kind is non-null; Number fields use Text.
    /// </summary>
    public Setting<bool>? Toggle { get; }
    public Setting<int>? Choice { get; }
    public Setting<string>? Text { get; }

    public bool IsToggle => Def.Kind == SettingKind.Toggle;
    public bool IsChoice => Def.Kind == SettingKind.Choice;
    public bool IsNumber => Def.Kind == SettingKind.Number;
    public bool IsText => Def.Kind == SettingKind.Text;

    /// <summary>Der Rohwert der Kachel — der Typ bestimmt, was der Editor zeigt.</summary>
    public object? Value => Toggle?.Value ?? (object?)Choice?.Value ?? Text!.Value;

    /// <summary>Der aktuelle Wert entspricht dem Standard.</summary>
    public bool IsDefault => Def.Kind == SettingKind.Number
        ? SettingCatalog.ToJson(Def, Value) is null && SettingCatalog.Check(Def, Value) is null
        : SettingCatalog.ToJson(Def, Value) is null;

    // ---------------------------------------------------------------------------
    // Prüfung und Quittung
    // ---------------------------------------------------------------------------

    private string? _error;

    /// <summary>Ergebnis der Prüfung des aktuellen Wertes.</summary>
    public string? Error
    {
        get => _error;
        private set
        {
            // HasError derives from Error, so it is raised only when Error actually changed.
            if (SetProperty(ref _error, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>Zusätzliche Prüfung, die nach der Prüfung aus dem Katalog greift.</summary>
    public Func<object?, string?>? ExtraCheck { get; init; }

    public void Validate()
    {
        // ExtraCheck runs only when the catalog check returns no error; non-editable fields never
        // carry an error.
        Error = Setting.IsEditable
            ? SettingCatalog.Check(Def, Value) ?? ExtraCheck?.Invoke(Value)
            : null;
    }

    /// <summary>Die Zeile unter der Kachel: Standard · Bereich · Wirkung — nur die wahren Angaben.</summary>
    public string Footer => string.Join(" · ",
        new[]
        {
            "Standard: " + Def.DefaultDisplay,
            Def.Kind == SettingKind.Number ? "Bereich: " + Def.RangeDisplay + (Def.Unit.Length > 0 ? " " + Def.Unit : "") : null,
            Def.EffectDisplay
        }.Where(s => s is not null));

    /// <summary>Die Kachel greift erst nach einem Neustart.</summary>
    public bool NeedsRestart => Def.Effect == SettingEffect.Restart;

    /// <summary>Verweis auf den Pfad der Einstellung in der Gruppenrichtlinie.</summary>
    public string GpoText => "Gruppenrichtlinie: " + Def.GpoPath;

    public ICommand ResetCommand { get; }

    public IReadOnlyList<string>? Choices => Def.Choices;

    /// <summary>Setzt das Feld auf den Standardwert zurück.</summary>
    public void ResetToDefault()
    {
        // Non-editable fields keep their value.
        if (!Setting.IsEditable)
            return;
        // DefaultValue must have the same runtime type as Current for this kind, or the casts
        // below throw.
        var v = SettingCatalog.DefaultValue(Def);
        // Assigning Value reaches the handler registered in the constructor, which revalidates and
        // refreshes IsDefault.
        if (Toggle is not null)
            Toggle.Value = (bool)v;
        else if (Choice is not null)
            Choice.Value = (int)v;
        else
            Text!.Value = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>Übernimmt den aktuellen Wert aus den übergebenen Einstellungen.</summary>
    public void SetFrom(MachineSettings m)
    {
        // Non-editable fields keep the value loaded in the constructor.
        if (!Setting.IsEditable)
            return;
        var v = SettingCatalog.Current(Def, m);
        if (Toggle is not null)
            Toggle.Value = (bool)v;
        else if (Choice is not null)
            Choice.Value = (int)v;
        else
            Text!.Value = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }
}
