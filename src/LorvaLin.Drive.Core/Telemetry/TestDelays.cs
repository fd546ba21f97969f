using System;
using System.Globalization;

namespace LorvaLin.Drive.Core.Telemetry;

/// <summary>
/// Künstliche Verzögerung von Abschnitten einer Bedieneraktion, zur Prüfung der Schrittmessung:
/// die zugesetzte Zeit muss in den zugehörigen Schritten wiederzufinden sein.
/// </summary>
public static class TestDelays
{
    public const string Variable = "LORVALIN_TEST_DELAYS";

    /// <summary>Zusätzliche Verzögerung beim SQLite-Commit in Millisekunden. Startstand: keine.</summary>
    public static int SqliteCommitMs;

    /// <summary>Zusätzliche Verzögerung vor dem Betreten der Sperre des Namensraums in Millisekunden, messbar in »lock.wait«. Startstand: keine.</summary>
    public static int NamespaceLockMs;

    public static bool Active => SqliteCommitMs > 0 || NamespaceLockMs > 0;

    /// <summary>
    /// Liest die Verzögerungen aus dem Umgebungswert (<c>sqlite-commit=ms;lock=ms</c>) und gibt eine
    /// Zeile zur Beschreibung zurück, oder <c>null</c>, wenn keine gesetzt ist; ungültige Elemente werden
    /// übergangen, die Werte auf 60 000 ms begrenzt.
    /// </summary>
    public static string? Load(string? value)
    {
        // Reset first, so a key missing from the new value clears an earlier delay.
        SqliteCommitMs = NamespaceLockMs = 0;
        if (string.IsNullOrWhiteSpace(value))
            return null;

        foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The limit of 2 keeps any further '=' in the value, which then fails to parse.
            var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
            // NumberStyles.None rejects signs, spaces and separators, so "-5" or "1,000" is
            // skipped.
            if (pair.Length == 2 && int.TryParse(pair[1],
                    NumberStyles.None, CultureInfo.InvariantCulture, out var ms))
            {
                // Example: 90000 becomes 60000.
                ms = Math.Clamp(ms, 0, 60000);
                // Keys ignore case; unknown keys are skipped, and a repeated key overrides the
                // earlier one.
                switch (pair[0].ToLowerInvariant())
                {
                    case "sqlite-commit":
                        SqliteCommitMs = ms;
                        break;
                    case "lock":
                        NamespaceLockMs = ms;
                        break;
                }
            }
        }

        return Active
            ? $"SQLite-Commit +{SqliteCommitMs} ms, Sperre des Namensraums +{NamespaceLockMs} ms"
            : null;
    }
}
