using System.Text.Json.Nodes;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Hides secrets in values that are logged.
/// </summary>
public static class DataMaskerHelper
{
    /// <summary>
    /// Keeps at most <paramref name="visibleCharacters"/> leading characters of a token, enough to tell tokens apart,
    /// and masks the rest.
    /// </summary>
    public static string MaskAndTruncateToken(string token, int visibleCharacters)
    {
        if (string.IsNullOrEmpty(token))
        {
            return token;
        }

        int visible = Math.Clamp(visibleCharacters, 0, token.Length / 2);
        return token[..visible] + SensitiveDataProperties.ShortMask;
    }

    /// <summary>
    /// Masks, at any depth of a JSON text, the values of properties named in <see cref="SensitiveDataProperties.PropertiesToMask"/>,
    /// and the "Value" of objects whose "Name" is such a name (a compound setting field). Text that is not JSON is masked whole.
    /// </summary>
    public static string MaskSensitiveData(string json)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return SensitiveDataProperties.Mask;
        }

        Mask(node);
        return node?.ToJsonString() ?? json;
    }

    private static void Mask(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject jsonObject:
                bool namedSecret = jsonObject.TryGetPropertyValue("Name", out var name) || jsonObject.TryGetPropertyValue("name", out name)
                    ? IsSensitive(name?.GetValueKind() == System.Text.Json.JsonValueKind.String ? name.GetValue<string>() : null)
                    : false;
                foreach (var property in jsonObject.ToList())
                {
                    if (IsSensitive(property.Key) || (namedSecret && property.Key.Equals("Value", StringComparison.OrdinalIgnoreCase)))
                    {
                        jsonObject[property.Key] = SensitiveDataProperties.Mask;
                    }
                    else
                    {
                        Mask(property.Value);
                    }
                }

                break;
            case JsonArray jsonArray:
                foreach (var item in jsonArray)
                {
                    Mask(item);
                }

                break;
        }
    }

    private static bool IsSensitive(string? name) =>
        name is not null && SensitiveDataProperties.PropertiesToMask.Contains(name, StringComparer.OrdinalIgnoreCase);
}
