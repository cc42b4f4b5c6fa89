/*
 * Maps JSON messages onto classes through System.Text.Json attributes: a response envelope carries
 * request status, a device list and a reply, while each setting pairs its current value with
 * metadata giving type, range, allowed values and access flags. Loosely typed value fields go
 * through DefaultValueConverter, which accepts only integer, boolean or string JSON values and
 * throws on anything else. Compound settings and their metadata hold lists of their own type, so
 * nested trees of any depth deserialize recursively.
 */
namespace DisplayManagerMessaging;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

public class CwResponse
{
    [JsonPropertyName("client_version")]
    public string? ClientVersion { get; set; }
    [JsonPropertyName("command")]
    public string? Command { get; set; }
    [JsonPropertyName("error_desc")]
    public string? ErrorDesc { get; set; }
    [JsonPropertyName("list")]
    public List<DeviceInfo>? Devices { get; set; }
    [JsonPropertyName("successful")]
    public bool? Successful { get; set; }
    [JsonPropertyName("request_id")]
    public int? RequestId { get; set; }
    [JsonPropertyName("reply")]
    [JsonConverter(typeof(ReplyConverter))]
    public object? Reply { get; set; }
    [JsonPropertyName("result")]
    public int? Result { get; set; }
}

public class ReplyList
{
    [JsonPropertyName("settings")]
    public List<DeviceSetting>? DeviceSettings { get; set; }
}

public class DeviceMeta
{
    /// <summary>
    /// Non-nullable, so a missing key leaves false while a JSON null makes deserialization throw;
    /// ReadOnly behaves the same way.
    /// </summary>
    [JsonPropertyName("auto_supported")]
    public bool AutoSupported { get; set; }
    [JsonPropertyName("default_int_value")]
    public int? DefaultIntValue { get; set; }
    [JsonPropertyName("default_bool_value")]
    public bool? DefaultBoolValue { get; set; }
    [JsonPropertyName("default_enum_value")]
    public string? DefaultEnumValue { get; set; }
    [JsonPropertyName("default_string_value")]
    public string? DefaultStringValue { get; set; }
    [JsonPropertyName("default_value")]
    [JsonConverter(typeof(DefaultValueConverter))]
    public object? DefaultValue { get; set; }
    [JsonPropertyName("get_param")]
    public bool? GetParam { get; set; }
    [JsonPropertyName("is_action")]
    public bool? IsAction { get; set; }
    [JsonPropertyName("is_readable")]
    public bool? IsReadable { get; set; }
    [JsonPropertyName("is_writable")]
    public bool? IsWritable { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("possible_values")]
    public List<string>? PossibleValues { get; set; }
    [JsonPropertyName("range_max")]
    public int? RangeMax { get; set; }
    [JsonPropertyName("range_min")]
    public int? RangeMin { get; set; }
    [JsonPropertyName("range_step")]
    public int? RangeStep { get; set; }
    [JsonPropertyName("read_only")]
    public bool ReadOnly { get; set; }
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    /// <summary>
    /// Metadata for the parts of a compound setting, nested with the same shape.
    /// </summary>
    [JsonPropertyName("compound")]
    public List<DeviceMeta>? Compound { get; set; }
    /// <summary>
    /// The initializer keeps true when the key is absent; an explicit JSON null still overwrites it
    /// with null, and Visible works the same way.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; set; } = true;
    [JsonPropertyName("visible")]
    public bool? Visible { get; set; } = true;
}

/// <summary>
/// Turns a loosely typed JSON value into a boxed int, bool or string, and writes those three types
/// back out.
/// </summary>
public class DefaultValueConverter : JsonConverter<object>
{
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // TryGetInt32 fails for fractions or values beyond the Int32 range, such as 2.5 or
                // 3000000000; the case then breaks to the throw after the switch rather than
                // returning a double or long.
                if (reader.TryGetInt32(out int intValue))
                {
                    return intValue;
                }
                break;
            case JsonTokenType.True:
            case JsonTokenType.False:
                return reader.GetBoolean();
            case JsonTokenType.String:
                return reader.GetString();
            // Arrays and objects land here and abort deserialization of the whole message.
            default:
                throw new JsonException("Unexpected token type");
        }

        throw new JsonException("Unexpected token type");
    }

    /// <summary>
    /// Only int, bool and string are written, so a value assigned in code as long or double throws
    /// here instead of being serialized.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        switch (value)
        {
            case int intValue:
                writer.WriteNumberValue(intValue);
                break;
            case bool boolValue:
                writer.WriteBooleanValue(boolValue);
                break;
            case string strValue:
                writer.WriteStringValue(strValue);
                break;
            default:
                throw new JsonException("Unexpected value type");
        }
    }
}

public class DeviceSetting
{
    [JsonPropertyName("auto_mode")]
    public bool? AutoMode { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    /// <summary>
    /// Read through the same converter as the metadata default; the typed value_* fields below are
    /// plain properties and are not filled from this one.
    /// </summary>
    [JsonPropertyName("value")]
    [JsonConverter(typeof(DefaultValueConverter))]
    public object? Value { get; set; }
    [JsonPropertyName("value_int")]
    public int? ValueInt { get; set; }
    [JsonPropertyName("value_bool")]
    public bool? ValueBool { get; set; }
    [JsonPropertyName("value_enum")]
    public string? ValueEnum { get; set; }
    [JsonPropertyName("value_string")]
    public string? ValueString { get; set; }
    [JsonPropertyName("Meta")]
    public DeviceMeta? DeviceMeta { get; set; }
    /// <summary>
    /// Child settings of a compound value, each parsed recursively as a full DeviceSetting.
    /// </summary>
    [JsonPropertyName("value_compound")]
    public List<DeviceSetting>? ValueCompound { get; set; }
}
