using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Think.Service.Registry.Helpers;

/// <summary>
/// Writes and reads a DateTime as one round-trip ISO 8601 text ("O"), invariant culture, so a
/// UTC value stays UTC. System.Text.Json uses it for DateTime? as well.
/// </summary>
internal class DateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return DateTime.Parse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString("O", CultureInfo.InvariantCulture));
    }
}
