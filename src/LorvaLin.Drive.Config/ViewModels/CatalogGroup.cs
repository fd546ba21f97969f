namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>Eine Abschnittsüberschrift mit ihren Feldern (leerer Titel ohne Überschrift).</summary>
public sealed record CatalogGroup(string Title, IReadOnlyList<CatalogField> Fields)
{
    /// <summary>
    /// Groups with an empty title are shown without a heading.
    /// </summary>
    public bool HasTitle => Title.Length > 0;
}
