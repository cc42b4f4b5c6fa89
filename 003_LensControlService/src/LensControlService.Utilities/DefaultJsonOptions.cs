using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities;

/// <summary>
/// The JSON settings that the service shares: enums travel as names, and reading is lenient about the case of
/// property names and numbers written as strings.
/// </summary>
public static class DefaultJsonOptions
{
    /// <summary>For what the service writes: camelCase names, enums by name, no null properties.</summary>
    public static readonly JsonSerializerOptions Serialize = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>For what the service reads from devices, files and clients.</summary>
    public static readonly JsonSerializerOptions Deserialize = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>For objects written to the log: as <see cref="Serialize"/>.</summary>
    public static readonly JsonSerializerOptions SerializeForLogs = new(Serialize);

    /// <summary>For the messages of the Lens cloud.</summary>
    public static readonly JsonSerializerOptions DeserializeFromLens = new(Deserialize);

    /// <summary>
    /// For Lens cloud documents whose values the service keeps as strings (policies): a number or a boolean is read
    /// into a string property as its JSON text.
    /// </summary>
    public static readonly JsonSerializerOptions DeserializeLensCloudStringKeyValuePairs = new(Deserialize)
    {
        Converters = { new ScalarAsStringConverter() },
    };

    private sealed class ScalarAsStringConverter : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number => reader.TryGetInt64(out long integer)
                    ? integer.ToString(CultureInfo.InvariantCulture)
                    : reader.GetDouble().ToString(CultureInfo.InvariantCulture),
                JsonTokenType.True => "true",
                JsonTokenType.False => "false",
                JsonTokenType.Null => null,
                _ => throw new JsonException($"Cannot read a {reader.TokenType} as a string."),
            };
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }
}
