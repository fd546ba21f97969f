namespace LorvaLin.Drive.FileSystem;

/// <summary>Ein abgeschlossener Schritt in der Geschichte des Ordners.</summary>
/// <param name="TimeUtc">Wann er abgeschlossen wurde.</param>
/// <param name="Path">Der betroffene Pfad.</param>
/// <param name="Operation">Die Art des Schritts.</param>
/// <param name="Result">Das Ergebnis.</param>
/// <param name="Version">Die Version.</param>
/// <param name="DurationMs">Die Dauer in Millisekunden.</param>
/// <param name="CorrelationId">Der zugehörige Vorgang.</param>
/// <param name="IsError">Ob der Schritt fehlgeschlagen ist.</param>
public sealed record CompletedOperation(
    DateTime TimeUtc, string Path, string Operation, string Result,
    string Version, long? DurationMs, Guid? CorrelationId, bool IsError);

/// <summary>
///     Die gemerkten Einträge der Sammlungen, je Identität, in einer Datei. Fehler beim Lesen oder
///     Schreiben der Datei werden übergangen.
/// </summary>
public sealed class CollectionEntryStore
{
    private string _path;
    private readonly object _gate = new();
    private HashSet<string> _known;

    public CollectionEntryStore(string path) => _path = path;

    /// <summary>Ob der Eintrag für diese Identität schon gemerkt ist.</summary>
    public bool Contains(string identity, string key)
    {
        lock (_gate) return Load().Contains(Line(identity, key));
    }

    /// <summary>Merkt die Einträge; die Datei wird nur geschrieben, wenn etwas Neues dazukam.</summary>
    public void Remember(string identity, IEnumerable<string> keys)
    {
        lock (_gate)
        {
            var known = Load();
            var added = false;
            foreach (var key in keys) added |= known.Add(Line(identity, key));
            if (!added) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllLines(_path, known.Order(StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static string Line(string identity, string key) => identity.ToUpperInvariant() + "\t" + key;

    private HashSet<string> Load()
    {
        if (_known is not null) return _known;
        _known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_path))
            {
                foreach (var line in File.ReadAllLines(_path))
                {
                    if (line.Trim().Length > 0) _known.Add(line.Trim());
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return _known;
    }
}

/// <summary>Entscheidet mit einer <see cref="CollectionEntryStore"/>, welche Einträge einer Sammlung gemerkt werden.</summary>
/// <param name="Store">Ablage.</param>
/// <param name="Identity">Die Identität, unter der die Einträge abgelegt werden.</param>
/// <param name="WithheldReason">Der Grund, aus dem Einträge zurückgehalten werden.</param>
/// <param name="MayRemember">Ob Einträge gemerkt werden dürfen.</param>
public sealed record CollectionEntryFilter(
    CollectionEntryStore Store, string Identity, Func<string> WithheldReason, Func<bool> MayRemember);
