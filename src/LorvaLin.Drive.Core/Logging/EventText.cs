using System.Security.Cryptography;
using System.Text;

namespace LorvaLin.Drive.Core.Logging;

/// <summary>Textbausteine für Ereignisprotokoll und Betriebskanal: ohne Pfade, Namen und Kennungen im Klartext.</summary>
public static class EventText
{
    /// <summary>Höchstlänge einer Meldung im Ereignisprotokoll (31 839 Zeichen) mit Reserve für den Anhang.</summary>
    private const int MaxLength = 30_000;

    /// <summary>Steuerzeichen außer Zeilenumbruch und Tabulator entfernen, überlange Meldungen kürzen.</summary>
    public static string Clean(string message)
    {
        var text = new string(message.Where(c => !char.IsControl(c) || c is '\r' or '\n' or '\t').ToArray()).Trim();
        return text.Length <= MaxLength ? text : text[..MaxLength] + " …";
    }

    /// <summary>„ auf Laufwerk X:“, leer ohne Laufwerk.</summary>
    public static string On(string? driveLetter) =>
        string.IsNullOrWhiteSpace(driveLetter) ? "" : $" auf Laufwerk {driveLetter.TrimEnd(':')}:";

    /// <summary>„ Korrelations-ID …“ zum Auffinden im Aktivitätsprotokoll, leer ohne Kennung.</summary>
    public static string Ref(Guid? correlation) =>
        correlation is { } id && id != Guid.Empty ? $" Korrelations-ID {id}." : "";

    /// <summary>Kurzer SHA-256-Hash statt der Kennung selbst (z. B. Tenant-ID).</summary>
    public static string Hash(string? value) =>
        string.IsNullOrEmpty(value)
            ? "unbekannt"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToLowerInvariant())))[..12];
}
