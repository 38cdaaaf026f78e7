/*
 * Reads and writes DateTimeOffset values for System.Text.Json. Read takes the JSON string and
 * hands it to Parse, which replaces the space between date and time with the ISO 'T' and parses
 * the result as UTC. Write always emits UTC with milliseconds and a trailing Z.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateLin.TelefonKi;

/// Zeitpunkt in der Antwort der TelefonKi. Postgres trennt Datum und Uhrzeit mit
/// einem Leerzeichen (<c>2026-04-12 20:33:45+00</c>); .net liest das nicht nativ.
public sealed class PostgresDateTimeConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null gives a null string and is rejected, so the converter never yields a default
        // timestamp.
        var raw = reader.GetString() ?? throw new JsonException("Kein Datum");
        var value = Parse(raw);
        if (value is null)
        {
            throw new JsonException($"Kein ISO-8601-Datum: {raw}");
        }
        return value.Value;
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateTimeOffset value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture));
    }

    public static DateTimeOffset? Parse(string raw)
    {
        var value = raw.Trim();
        // Only a space at index 10, right after a yyyy-MM-dd date, is replaced, e.g. "yyyy-MM-dd
        // HH:mm:ss+00" becomes "yyyy-MM-ddTHH:mm:ss+00".
        if (value.Length > 10 && value[10] == ' ')
        {
            value = $"{value[..10]}T{value[11..]}";
        }

        // AssumeUniversal reads a value without an offset as UTC, and AdjustToUniversal returns
        // every result at offset zero, so an input ending in +02 comes back two hours earlier at
        // +00:00.
        const System.Globalization.DateTimeStyles style = System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal;
        return DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, style, out var result)
            ? result
            : null;
    }
}
