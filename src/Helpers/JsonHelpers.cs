/*
 * Builds a new JsonSerializerOptions on each call, with DateTimeConverter as its one custom
 * converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Think.Service.Registry.Helpers;

internal static class JsonHelpers
{
    public static JsonSerializerOptions GetSerializerOptions()
    {
        return new JsonSerializerOptions()
        {
            Converters = { new DateTimeConverter() },
        };
    }
}
