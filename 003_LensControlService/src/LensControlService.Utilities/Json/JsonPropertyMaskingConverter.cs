/*
 * Serializes a value into a mutable JsonNode tree, walks the tree replacing the value of every
 * property whose name is in the set, then writes the tree. Reading gives back the raw JSON
 * element, unmasked. Example with "token" and mask "***": {"user":{"token":"abc"}} is written as
 * {"user":{"token":"***"}}.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

/// <summary>
/// Writes a value of any type as JSON with the values of the named properties, at any depth, replaced by a mask;
/// for logging answers that hold secrets.
/// </summary>
public sealed class JsonPropertyMaskingConverter(IEnumerable<string> propertiesToMask, string mask) : JsonConverter<object>
{
    private readonly HashSet<string> propertiesToMask = [.. propertiesToMask];

    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => JsonElement.ParseValue(ref reader);

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        // Serializes by the runtime type, so a value typed as object keeps all of its properties.
        // No options are passed, so this converter is not applied again inside.
        JsonNode? node = JsonSerializer.SerializeToNode(value, value.GetType());
        Mask(node);
        if (node is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            node.WriteTo(writer);
        }
    }

    private void Mask(JsonNode? node)
    {
        if (node is JsonObject jsonObject)
        {
            // Copies the properties first, because replacing a value while enumerating the object
            // itself would change the collection being walked.
            foreach (var property in jsonObject.ToList())
            {
                if (propertiesToMask.Contains(property.Key))
                {
                    jsonObject[property.Key] = mask;
                }
                else
                {
                    Mask(property.Value);
                }
            }
        }
        else if (node is JsonArray jsonArray)
        {
            foreach (var item in jsonArray)
            {
                Mask(item);
            }
        }
    }
}
