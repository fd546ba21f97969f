using System.Collections.Generic;

namespace LorvaLin.Drive.Core.Remote;

/// <summary>Eine Liste bzw. Bibliothek der Remote-Site.</summary>
public sealed record RemoteList(
    string Id,
    string Title,
    int BaseTemplate,
    int ItemCount);

/// <summary>
/// Ein Spalten-Eintrag einer Liste.
/// </summary>
public sealed record RemoteListField(
    string InternalName,
    string Title,
    string TypeAsString,
    bool ReadOnly)
{
    /// <summary>
    /// Personenspalte (einfach oder mehrfach).
    /// </summary>
    public bool IsPerson => TypeAsString is "User" or "UserMulti";

    /// <summary>
    /// Only "UserMulti" counts here, so every multi-person column is also a person column, but a
    /// "User" column is not.
    /// </summary>
    public bool IsMultiPerson => TypeAsString == "UserMulti";

    /// <summary>
    /// URL ist die natürliche Spalte; Text mit URL-Anteil kommt
    /// ebenso in Frage.
    /// </summary>
    public bool IsUrlCandidate => TypeAsString is "URL" or "Text" or "Note";

    /// <summary>
    /// "URL" and person columns never qualify. "Text" and "Note" are both title and URL candidates,
    /// so one column can be offered for both roles.
    /// </summary>
    public bool IsTitleCandidate => TypeAsString is "Text" or "Computed" or "Note" or "Choice" or "Number" or "Counter";
}

/// <summary>
/// Die Abfrage gegen eine Liste.
/// </summary>
public sealed record ListQuery(
    string SiteUrl,
    string List,
    string? PersonField,
    string? UrlField,
    string TitleField,
    string? ExtraCaml = null);

/// <summary>Ein Listeneintrag, reduziert auf Id, Titel und URL.</summary>
public sealed record RemoteListItem(int Id, string Title, string? Url);

/// <summary>Das Ergebnis einer Listenabfrage.</summary>
public sealed record ListQueryResult(
    IReadOnlyList<RemoteListItem> Items,
    string ViewXml,
    string ListId,
    string ListTitle,
    bool MultiPerson);
