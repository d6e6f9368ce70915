/*
 * Deserializes JSON strings with surrounding whitespace trimmed, and a null token stays null;
 * CanWrite is false, so writing is left to the serializer's default handling.
 */
using Newtonsoft.Json;

namespace Mellania.Local.Devx.Models;

public class JsonTrimmingConverter : JsonConverter
{
    public override bool CanRead => true;
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(string);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        return ((string)reader.Value)?.Trim();
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
    }
}
