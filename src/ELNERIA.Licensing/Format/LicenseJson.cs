/*
 * Defines the exact JSON bytes that are signed and read back for a license payload. Serialize uses
 * the compact, read-only Options. Deserialize uses the same options, so what is written and what
 * is read follow the same rules. The OmitEmptyLists modifier and UtcSecondsConverter fix how
 * collections and timestamps look. Indented output is for display only, because its bytes differ
 * from the signed form.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing.Format
{
    /// <summary>
    /// Kanonische Serialisierung der Lizenznutzlast. Die Nutzlast wird vor der Signatur Byte für Byte
    /// festgelegt; ein späteres erneutes Normalisieren würde die Signatur unbrauchbar machen.
    /// </summary>
    public static class LicenseJson
    {
        /// <summary>
        /// These are the canonical settings. Changing any of them changes the bytes of newly signed
        /// payloads.
        /// </summary>
        public static JsonSerializerOptions Options { get; } = Create(indented: false);
        public static JsonSerializerOptions Indented { get; } = Create(indented: true);

        private static JsonSerializerOptions Create(bool indented)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = indented,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver
                {
                    Modifiers = { OmitEmptyLists }
                }
            };
            // Enums are written as their names, so reordering enum members does not change signed
            // bytes.
            options.Converters.Add(new JsonStringEnumConverter());
            options.Converters.Add(new UtcSecondsConverter());
            // Freezing the options stops any caller from changing the canonical format at run
            // time.
            options.MakeReadOnly();
            return options;
        }

        public static byte[] Serialize(LicensePayload payload) =>
            JsonSerializer.SerializeToUtf8Bytes(payload, Options);

        public static string SerializeIndented(LicensePayload payload) =>
            JsonSerializer.Serialize(payload, Indented);

        /// <summary>
        /// A JSON literal null deserializes to null and is turned into a JsonException here.
        /// </summary>
        public static LicensePayload Deserialize(ReadOnlySpan<byte> utf8) =>
            JsonSerializer.Deserialize<LicensePayload>(utf8, Options)
                ?? throw new JsonException("Leerer Inhalt.");

        public static LicensePayload Deserialize(string json) =>
            JsonSerializer.Deserialize<LicensePayload>(json, Options)
                ?? throw new JsonException("Leerer Inhalt.");

        private static void OmitEmptyLists(JsonTypeInfo typeInfo)
        {
            foreach (var property in typeInfo.Properties)
            {
                // String is excluded explicitly because it is itself IEnumerable and would
                // otherwise be dropped whenever it is empty.
                if (property.PropertyType == typeof(string)
                    || !typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }
                // A collection is written only when MoveNext finds a first element, so an empty
                // list and an omitted one give the same bytes.
                property.ShouldSerialize = static (_, value) =>
                    value is not System.Collections.IEnumerable enumerable || enumerable.GetEnumerator().MoveNext();
            }
        }

        /// <summary>
        /// Writes whole seconds in UTC with a trailing Z. For example, 12:00:00.750 at offset
        /// +02:00 becomes T10:00:00Z, and the fraction is lost. When reading, a time without an
        /// offset is taken as UTC.
        /// </summary>
        private sealed class UtcSecondsConverter : JsonConverter<DateTimeOffset>
        {
            public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                DateTimeOffset.Parse(reader.GetString() ?? throw new JsonException("Zeitpunkt fehlt."),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

            public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
                writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }
    }
}
