using System.Text.Json.Nodes;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>Eine Einstellung mit Wert und Herkunft; per Richtlinie oder Installation festgelegte Werte sind gesperrt.</summary>
public sealed class Setting<T> : ObservableObject, ISetting
{
    private readonly T _original;
    private readonly Func<T, JsonNode?> _toJson;
    private T _value;
    private bool _readOnly;

    public Setting(string key, string label, T value, string source, Func<T, JsonNode?> toJson)
    {
        Key = key;
        Label = label;
        Source = source;
        _original = _value = value;
        _toJson = toJson;
    }

    public string Key { get; }
    public string Label { get; }

    /// <summary>Herkunft des Wertes (Richtlinie, Installation, config.json, Benutzerkonfiguration, Standard).</summary>
    public string Source { get; }

    public T Value
    {
        get => _value;
        set
        {
            if (SetProperty(ref _value, value))
                OnPropertyChanged(nameof(Changed));
        }
    }

    public string SourceText => SourceLabel(Source);

    public bool IsLocked => SettingCatalog.IsLocked(Source);

    public bool IsEditable => !IsLocked && !_readOnly;

    public bool Changed => !EqualityComparer<T>.Default.Equals(_value, _original);

    public void MakeReadOnly()
    {
        _readOnly = true;
        OnPropertyChanged(nameof(IsEditable));
    }

    /// <summary>Der Wert in der Form von config.json; null entfernt den Schlüssel.</summary>
    public JsonNode ToJson() => _toJson(_value)!;

    public static string SourceLabel(string source) => SettingCatalog.SourceLabel(source);
}
