/*
 * Turns a license payload into human-readable text. ToRows builds labeled field/value pairs, using
 * placeholders for absent values and adding notice, grace and option rows only when present.
 * DescribeOption renders one option's details, and ToText aligns the rows into padded columns.
 * Describe maps an InvalidReason to a fixed German message.
 */
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing;

/// <summary>
/// Lesbare Darstellung des Drahtformats — für den Menschen, der ein Ticket auf Papier hat
/// (Spec §6/§7).
/// </summary>
public static class LicenseDescription
{
    /// <summary>Alle bekannten Rechte als Zeilenpaare (Kürzel, Wert), deutsche Beschriftung.</summary>
    public static IReadOnlyList<(string Field, string Value)> ToRows(LicensePayload p)
    {
        // Formats a nullable date as dd.MM.yyyy with invariant culture, or returns the given
        // placeholder when the date is null.
        string D(DateOnly? by, string empty) => by?.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? empty;

        // The fixed rows come first in a set order. The effective-maintenance row skips
        // EffectiveMaintenance for Subscription licenses and otherwise shows "keine Prüfung" when
        // that value is null.
        var rows = new List<(string, string)>
        {
            ("Produkt (prod)", p.Product),
            ("Modell (model)", p.Model.ToString()),
            ("Edition (ed)", p.Edition ?? "–"),
            ("Kunde (cust)", p.Customer ?? "–"),
            ("Kundennummer (cno)", p.CustomerNumber ?? "–"),
            ("Lizenz-ID (lid)", p.LicenseId.ToString("D")),
            ("Revision (rev)", p.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("Schlüsselkennung (kid)", p.Kid),
            ("Ausgestellt (iat)", p.IssuedAt.ToUniversalTime().ToString("dd.MM.yyyy HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture)),
            ("Bindung (bind)", p.Binding.Type == BindingType.None ? "keine" : $"{p.Binding.Type}: {string.Join(", ", p.Binding.Values)}"),
            ("Benutzer (seats)", p.Seats?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unbegrenzt"),
            ("Darf laufen bis (until)", D(p.Until, "unbegrenzt")),
            ("Läufe (runs)", p.Runs?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unbegrenzt"),
            ("Updates bis (maint)", p.Maintenance is null ? "–" : D(p.Maintenance, "")),
            ("Wirksame Wartung", p.Model == LicenseModel.Subscription ? "immer abgedeckt" : D(p.EffectiveMaintenance, "keine Prüfung")),
        };
        // Notice and grace rows appear only when the payload sets them; an absent value adds no
        // row at all rather than a placeholder.
        if (p.NoticeDays is { } notice) rows.Add(("Hinweistage (notice)", notice.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (p.GraceDays is { } grace) rows.Add(("Kulanztage (grace)", grace.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        // Each option becomes one row labeled with its code, appended after all fixed rows in
        // payload order.
        var optionRows = p.Options.Select(o => ("Option " + o.Code, DescribeOption(o))).ToList();
        rows.AddRange(optionRows);
        return rows;
    }

    /// <summary>Kombination der Angaben je Option (Spec §5.3).</summary>
    public static string DescribeOption(LicenseOption o)
    {
        // Parts are collected in a fixed order: quantity, end date, runs, trial cap. For example,
        // Quantity 5 with Runs 10 gives "Menge 5, 10 Läufe".
        var parts = new List<string>();
        if (o.Quantity is { } qty) parts.Add($"Menge {qty}");
        if (o.Until is { } until) parts.Add("bis " + until.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture));
        if (o.Runs is { } runs) parts.Add($"{runs} Läufe");
        if (o.Cap is { } cap) parts.Add($"Trial-Deckel {cap}");
        // An option with none of the four values set is shown simply as licensed.
        return parts.Count == 0 ? "lizenziert" : string.Join(", ", parts);
    }

    /// <summary>Mehrzeiliger lesbarer Text.</summary>
    public static string ToText(LicensePayload p)
    {
        var rows = ToRows(p);
        // The width is the longest label, so every value starts in the same column after two
        // spaces. ToRows always adds the fixed rows, so the list is never empty and Max does not
        // throw.
        int width = rows.Max(r => r.Field.Length);
        return string.Join(Environment.NewLine, rows.Select(r => r.Field.PadRight(width) + "  " + r.Value));
    }

    /// <summary>Ausführliche Grundbedeutung eines Prüfergebnisses (Spec §3.1); hier steht nur
    /// die Formatgrundbedeutung.</summary>
    public static string Describe(InvalidReason reason) => reason switch
    {
        InvalidReason.None => "Signatur gültig.",
        InvalidReason.Format => "Format ungültig (kein lesbarer UBL1- oder CDL1-Schlüssel).",
        InvalidReason.UnknownKid => "Unbekannte Schlüsselkennung (kid).",
        InvalidReason.RevokedKid => "Schlüsselkennung (kid) ist gesperrt.",
        InvalidReason.BadSignature => "Signatur ungültig: Schlüssel verändert oder mit anderem Schlüssel signiert.",
        InvalidReason.TrialRuleViolated => "Trial-Schlüssel verletzt die Trial-Regeln (Modell, 31 Tage, Maschinenbindung).",
        InvalidReason.LegacyFormatRetired => "Altformat CDL1 wird seit dem 01.07.2027 nicht mehr akzeptiert.",
        _ => reason.ToString(),
    };
}
