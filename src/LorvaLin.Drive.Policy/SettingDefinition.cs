using System.Collections.Generic;
using System.Globalization;

namespace LorvaLin.Drive.Policy;

/// <summary>
/// Ein systemweiter Agent-Schalter: eine Richtlinie des Browsers, zugleich eine Zeile der Seite
/// „Einstellungen“ und die Vorgabe des Agenten. Dadurch bleiben alle drei nie auseinander — eine weitere
/// Einstellung ist ein Eintrag dieses Verzeichnisses, nicht drei getrennte Codestellen.
/// </summary>
public sealed record SettingDefinition
{
    /// <summary>Der Richtlinien-/Registry-Wertname; er bildet auf GPO und Settings.cs gleichermassen ab.</summary>
    public required string Key { get; init; }

    /// <summary>Die Richtlinie, in der der Wert liegt.</summary>
    public required string Policy { get; init; }

    /// <summary>Der ADMX-Kategoriename unter LorvaLin.Drive — die Achse der Gruppenrichtlinie.</summary>
    public required string GpoCategory { get; init; }

    /// <summary>Der Titel der Richtlinie in der Gruppenrichtlinien-Verwaltung.</summary>
    public required string GpoTitle { get; init; }

    /// <summary>Die Seite der Einstellungen, auf der die Zeile steht.</summary>
    public required string Page { get; init; }

    /// <summary>Die Gruppe innerhalb der Seite; leer, wenn die Seite nur aus einer besteht.</summary>
    public string Group { get; init; } = "";

    /// <summary>Das, was die Nutzerin in der Seite sieht.</summary>
    public required string Label { get; init; }

    /// <summary>Was die Einstellung bewirkt — die eine Bedeutung, ob gesetzt oder nicht.</summary>
    public required string Help { get; init; }

    /// <summary>Schalter, Zahl, Auswahl oder Text.</summary>
    public required SettingKind Kind { get; init; }

    /// <summary>Kleinster zulässiger Wert einer Zahlenangabe.</summary>
    public int Min { get; init; }

    /// <summary>Grösster zulässiger Wert einer Zahlenangabe; die Vorgabe 1 passt zu einem Schalter.</summary>
    public int Max { get; init; } = 1;

    /// <summary>Vorbelegung, wenn der Administrator nicht entscheidet. 0/1 ist ein Schalter.</summary>
    public int Default { get; init; }

    /// <summary>Vorbelegung einer Textangabe.</summary>
    public string DefaultText { get; init; } = "";

    /// <summary>Zur Auswahl stehende Werte einer Auswahlangabe; der Wert ist die Stelle in dieser Liste.</summary>
    public IReadOnlyList<string> Choices { get; init; } = [];

    /// <summary>Hängt an der angezeigten Zahl, ohne zum Wert zu gehören.</summary>
    public string Unit { get; init; } = "";

    /// <summary>Was die Änderung auslöst: nichts, ein sofortiges Neueinbinden oder ein Agent-Neustart.</summary>
    public SettingEffect Effect { get; init; }

    /// <summary>Kennzeichnet eine Einstellung, die eigens für den Agenten abgelegt wird.</summary>
    public bool Dedicated { get; init; }

    /// <summary>Der Vorgabewert eines Schalters.</summary>
    public bool DefaultToggle => Default == 1;

    /// <summary>
    /// Die Vorgabe, wie sie die Seite anzeigt — nicht der rohe Wert, sondern der, den er nennt: eine
    /// Schwelle als Zahl, eine Stufe als ihr Name. Die Anzeige spricht die Sprache der Einstellung.
    /// </summary>
    public string DefaultDisplay => Kind switch
    {
        SettingKind.Toggle => DefaultToggle ? "an" : "aus",
        SettingKind.Choice =>
            Choices.Count > Default ? Choices[Default] : Default.ToString(CultureInfo.InvariantCulture),
        SettingKind.Text => string.IsNullOrEmpty(DefaultText) ? "leer" : DefaultText,
        _ => Default.ToString("N0", CultureInfo.GetCultureInfo("de-DE")) + (Unit.Length > 0 ? " " + Unit : "")
    };

    /// <summary>Der gültige Bereich einer Zahlenangabe, für die Eingabefelder.</summary>
    public string RangeDisplay =>
        Kind == SettingKind.Number
            ? $"{Min.ToString("N0", CultureInfo.GetCultureInfo("de-DE"))} bis {Max.ToString("N0", CultureInfo.GetCultureInfo("de-DE"))}"
            : "";

    /// <summary>Die Wirkung als Satz der Benutzeroberfläche.</summary>
    public string EffectDisplay => Effect switch
    {
        SettingEffect.RemountAll => "Wirkt sofort; alle Laufwerke werden dabei neu eingebunden",
        SettingEffect.Restart => "Wird nach Neustart des Agenten wirksam",
        _ => "Wirkt sofort nach dem Speichern"
    };

    /// <summary>Der Pfad zur Richtlinie in der Gruppenrichtlinien-Verwaltung, als Weg angezeigt.</summary>
    public string GpoPath =>
        @"Computerkonfiguration › Administrative Vorlagen › LorvaLin.Drive › " + GpoCategory + " › " + GpoTitle;
}
