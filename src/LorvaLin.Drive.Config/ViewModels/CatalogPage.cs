using System.Linq;
using System.Windows.Input;

using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>
/// Allgemeine Einstellungsseite, deren Inhalt vollständig aus
/// <see cref="SettingCatalog"/> entsteht: je Einstellung der Seite ein Feld,
/// gruppiert nach Abschnitt.
/// </summary>
public class CatalogPage : PageViewModel
{
    public CatalogPage(MainViewModel main, string title, string glyph, string intro,
        MachineSettings m) : base(main, title, glyph)
    {
        Intro = intro;
        // The page title selects the catalog entries, so it must match the page name used in the
        // catalog.
        Fields = SettingCatalog.OnPage(title)
            .Select(d => new CatalogField(d, m) { ExtraCheck = MainViewModel.ExtraCheck(d) })
            .ToList();
        // GroupBy keeps the order of first appearance, so groups and fields follow catalog order.
        Groups = Fields.GroupBy(f => f.Def.Group)
            .Select(g => new CatalogGroup(g.Key, g.ToList()))
            .ToList();
        // Non-editable fields skip themselves; the command is enabled only while some editable
        // field differs from its default.
        ResetPageCommand = new RelayCommand(() =>
        {
            foreach (var f in Fields)
                f.ResetToDefault();
        }, () => Fields.Any(f => f.Setting.IsEditable && !f.IsDefault));
    }

    /// <summary>Erklärtext unter der Seitenüberschrift.</summary>
    public string Intro { get; }

    public IReadOnlyList<CatalogField> Fields { get; }

    /// <summary>Die Felder nach Abschnitt gruppiert.</summary>
    public IReadOnlyList<CatalogGroup> Groups { get; }

    public override IEnumerable<ISetting> Settings => Fields.Select(f => f.Setting);

    public ICommand ResetPageCommand { get; }
}
