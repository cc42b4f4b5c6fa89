/*
 * Chooses the reply's type from the JSON itself: objects with a "settings" key become ReplyList,
 * other objects become DeviceSetting, arrays become List<DeviceSetting>, and any other token goes
 * to DefaultValueConverter. Writing mirrors the same split by runtime type.
 */
namespace DisplayManagerMessaging;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Reads and writes the "reply" of a <see cref="CwResponse"/>: a settings list (<see cref="ReplyList"/>), one
/// setting (<see cref="DeviceSetting"/>), an array of settings, or a plain value.
/// </summary>
public class ReplyConverter : JsonConverter<object>
{
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
                // The object is first parsed into a document so its keys can be checked before a
                // type is chosen, and it is then deserialized again from its raw text.
                using (var document = JsonDocument.ParseValue(ref reader))
                {
                    var json = document.RootElement.GetRawText();
                    return document.RootElement.TryGetProperty("settings", out _)
                        ? JsonSerializer.Deserialize<ReplyList>(json, options)
                        : JsonSerializer.Deserialize<DeviceSetting>(json, options);
                }
            case JsonTokenType.StartArray:
                return JsonSerializer.Deserialize<List<DeviceSetting>>(ref reader, options);
            default:
                return new DefaultValueConverter().Read(ref reader, typeToConvert, options);
        }
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case ReplyList or DeviceSetting or List<DeviceSetting>:
                // Serializing by the runtime type writes the reply's own properties rather than
                // treating it as object.
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
                break;
            default:
                new DefaultValueConverter().Write(writer, value, options);
                break;
        }
    }
}
