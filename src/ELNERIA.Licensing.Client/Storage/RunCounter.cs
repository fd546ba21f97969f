using System.Text.Json.Serialization;

namespace ELNERIA.Licensing.Client.Storage;

/// <summary>Zählstand einer laufenden Serie.</summary>
public sealed class RunCounter
{
    /// <summary>Maximal gemerkte Start-Kennungen je Serie.</summary>
    public const int MaxRememberedRunIds = 200;

    /// <summary>Anzahl bisher aufgebrauchter Starts.</summary>
    [JsonPropertyName("used")]
    public int Used { get; set; }

    /// <summary>Bereits gezählte Start-Kennungen.</summary>
    [JsonPropertyName("ids")]
    public Dictionary<string, int> RunIds { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Lokal geführte Lizenzdaten (Zähler, Start-Kennungen, Uhren-Watermark).</summary>
public sealed class LicenseStateData
{
    /// <summary>Zählstände je Lizenz × Maschine.</summary>
    [JsonPropertyName("counters")]
    public Dictionary<string, RunCounter> Counters { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Bisher höchste gesehene Ortszeit (Rücksprung-Schutz).</summary>
    [JsonPropertyName("latest")]
    public DateTimeOffset? LatestSeen { get; set; }

    /// <summary>Baut den Zählerschlüssel aus Lizenz, Maschine und optionaler Folgeversions-Option.</summary>
    public static string CounterKey(Guid licenseId, string bindingKey, string? optionCode = null)
    {
        // The option code is lower-cased, so "ABC" and "abc" count together. Without an option the
        // key has no suffix and stays apart from every option key. Example: id
        // 1b4e28ba-2fa1-11d2-883f-0016d3cca427, binding "M1", option "ABC" gives
        // "1b4e28ba-2fa1-11d2-883f-0016d3cca427|M1|opt:abc".
        return optionCode is null
            ? $"{licenseId:D}|{bindingKey}"
            : $"{licenseId:D}|{bindingKey}|opt:{optionCode.ToLowerInvariant()}";
    }
}

/// <summary>Speicher für die lokalen Lizenzdaten, mit Mitlesen vor dem Ändern.</summary>
public interface ILicenseStateStore
{
    /// <summary>Liest den aktuellen Zustand; ein leerer Zustand, wenn noch nichts vorliegt.</summary>
    LicenseStateData Read();

    /// <summary>Liest den Zustand, lässt <paramref name="change"/> ihn ändern und speichert das Ergebnis.</summary>
    T Update<T>(Func<LicenseStateData, T> change);
}

/// <summary>Rein speicherinterner Zustandsspeicher für Tests.</summary>
public sealed class InMemoryLicenseStateStore : ILicenseStateStore
{
    private readonly Lock _lock = new();
    /// <summary>
    /// "{}" deserializes to an empty state with empty Counters and a null LatestSeen.
    /// </summary>
    private string _json = "{}";

    /// <inheritdoc />
    public LicenseStateData Read()
    {
        lock (_lock)
        {
            // Every Read returns a new copy. Changes to it are not stored.
            return System.Text.Json.JsonSerializer.Deserialize<LicenseStateData>(_json) ?? new();
        }
    }

    /// <inheritdoc />
    public T Update<T>(Func<LicenseStateData, T> change)
    {
        lock (_lock)
        {
            // The state is deserialized afresh on each call. If change throws, _json is left
            // untouched and nothing is stored.
            LicenseStateData data = System.Text.Json.JsonSerializer.Deserialize<LicenseStateData>(_json) ?? new();
            T result = change(data);
            _json = System.Text.Json.JsonSerializer.Serialize(data);
            return result;
        }
    }
}
