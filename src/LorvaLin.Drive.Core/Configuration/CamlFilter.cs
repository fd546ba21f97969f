using System.Security;
using System.Xml.Linq;

namespace LorvaLin.Drive.Core.Configuration;

/// <summary>
/// Baut die CAML-Abfrage des Views. Die Personenbedingung ist fest und kommt aus der Konfiguration
/// (Feldname und Single-/Multi-Auswahl); der Anwender steuert zusätzliche Bedingungen bei.
/// </summary>
public static class CamlFilter
{
    /// <summary>
    /// Zeilen je Seite bei der Paginierung über den ID-Cursor.
    /// </summary>
    public const int PageSize = 500;

    /// <summary>
    /// Die Personenbedingung auf das Feld mit der Kennung des aktuellen Benutzers (<c>UserID</c>):
    /// <c>Includes</c> bei Mehrfachauswahl, sonst <c>Eq</c>.
    /// </summary>
    public static string PersonCondition(string personField, bool multiValue)
    {
        var op = multiValue ? "Includes" : "Eq";
        return $"<{op}><FieldRef Name='{SecurityElement.Escape(personField)}' LookupId='TRUE'/><Value Type='Integer'>" +
               "<UserID Type='Integer'/></Value></" + op + ">";
    }

    /// <summary>
    /// Verknüpft Personenbedingung, Nutzerzusatz und ID-Cursor mit <c>&lt;And&gt;</c> und sortiert nach ID;
    /// ohne Zusatz steht die bloße Personenbedingung im Ausdruck.
    /// </summary>
    public static string BuildViewXml(string personField, bool multiValue, string? extraCaml, IEnumerable<string> viewFields, int afterId = 0)
    {
        var where = PersonCondition(personField, multiValue);
        var extra = Normalize(extraCaml);
        // And takes exactly two conditions, so the extra fragment must be a single root element;
        // Validate checks this.
        if (!string.IsNullOrEmpty(extra)) where = "<And>" + where + extra + "</And>";
        // Keyset paging: each page asks only for IDs above the last one seen, which works only
        // with the ascending ID order below. An afterId of 0 or less adds no cursor and yields the
        // first page.
        if (afterId > 0) where = $"<And>{where}<Gt><FieldRef Name='ID'/><Value Type='Counter'>{afterId}</Value></Gt></And>";
        // Duplicates are dropped by ordinal comparison, so names differing only in case are both
        // kept.
        var fieldsXml = string.Concat(viewFields.Distinct(StringComparer.Ordinal)
                                        .Select(f => "<FieldRef Name='" + SecurityElement.Escape(f) + "'/>"));
        return "<View Scope='Recursive'>" +
               $"<Query><Where>{where}</Where><OrderBy><FieldRef Name='ID'/></OrderBy></Query>" +
               $"<ViewFields>{fieldsXml}</ViewFields>" +
               $"<RowLimit Paged='TRUE'>{PageSize}</RowLimit>" +
               "</View>";
    }

    /// <summary>
    /// Nimmt entweder eine bloße Bedingung oder einen kompletten <c>&lt;Where&gt;</c>-Block mit genau einem
    /// Kindelement, von dem nur die Bedingung darin übernommen wird; alles andere bleibt getrimmt unverändert.
    /// Liefert <c>null</c> für leere Eingabe.
    /// </summary>
    public static string? Normalize(string? extraCaml)
    {
        if (string.IsNullOrWhiteSpace(extraCaml)) return null;
        var text = extraCaml.Trim();
        try
        {
            // Several sibling elements throw here, so such text comes back unchanged.
            var parsed = XElement.Parse(text);
            if (parsed.Name.LocalName == "Where")
            {
                var inner = parsed.Elements().ToList();
                // A Where with zero or several children falls through and is returned whole;
                // Validate then rejects it, since Where is not an allowed operator.
                if (inner.Count == 1) return inner[0].ToString(SaveOptions.DisableFormatting);
            }
        }
        catch (System.Xml.XmlException) { /* unvollständiges Fragment -> unverändert zurückgeben */ }
        return text;
    }

    // CAML-Vergleichs- und Verknüpfungsoperatoren, die ein Zusatzfragment enthalten darf.
    private static readonly HashSet<string> Operators = new(StringComparer.Ordinal)
    {
        "And", "Or", "Eq", "Neq", "Gt", "Geq", "Lt", "Leq", "IsNull", "IsNotNull",
        "BeginsWith", "Contains", "In", "Includes", "NotIncludes", "DateRangesOverlap", "Membership",
    };

    /// <summary>
    /// Prüft ein Zusatzfragment nach <see cref="Normalize"/>: genau eine Bedingung auf oberster Ebene,
    /// kein Text daneben, nur erlaubte Operatoren, <c>And</c>/<c>Or</c> genau zweistellig.
    /// Liefert <c>null</c> bei Gültigkeit und sonst den Grund.
    /// </summary>
    public static string? Validate(string? extraCaml)
    {
        var text = Normalize(extraCaml);
        if (text == null) return null;   // leer: nichts zu prüfen
        try
        {
            // Wrapping in Where lets several top-level elements parse, so they can be counted
            // instead of failing as invalid XML.
            var parsed = XElement.Parse("<Where>" + text + "</Where>");
            var roots = parsed.Elements().ToList();
            if (roots.Count != 1)
                return roots.Count == 0 ? "keine Bedingung gefunden" : $"{roots.Count} Bedingungen auf oberster Ebene; mehrere Bedingungen mit <And> bzw. <Or> verknüpfen";
            if (parsed.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)))
                return "Text außerhalb der Bedingung";
            var root = roots[0];
            foreach (var node in root.DescendantsAndSelf())
            {
                var op = node.Name.LocalName;
                // Only the root and direct children of And/Or are operator positions; FieldRef and
                // Value under a comparison are not checked against the list.
                bool isOp = node == root || node.Parent?.Name.LocalName is "And" or "Or";
                if (isOp && !Operators.Contains(op))
                    return $"<{op}> ist kein CAML-Vergleichsoperator (erlaubt: {string.Join(", ", Operators.Order(StringComparer.Ordinal))})";
                if (op is "And" or "Or" && node.Elements().Count() != 2)
                    return $"<{op}> braucht genau zwei Bedingungen";
            }
        }
        catch (System.Xml.XmlException ex) { return "kein gültiges XML: " + ex.Message; }
        return null;
    }
}
