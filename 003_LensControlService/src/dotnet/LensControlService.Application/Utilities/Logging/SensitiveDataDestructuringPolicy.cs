using System.Reflection;
using System.Text.Json;
using Serilog.Core;
using Serilog.Events;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Object marked as <see cref="IDestructuringPolicy"/> to mask values marked as sensitive during logging.
/// </summary>
public sealed class SensitiveDataDestructuringPolicy : IDestructuringPolicy
{
    /// <summary>
    /// Used by IsTextSensitive to split compound names into parts.
    /// </summary>
    private static readonly char[] commonSeparators = ['.', '_', '-', ' ', ':', '='];

    /// <summary>
    /// Method that is used to destructure object during logging.
    /// </summary>
    /// <param name="value">Object that is being destructured.</param>
    /// <param name="propertyValueFactory">Factory that is used to create <see cref="LogEventPropertyValue"/>.</param>
    /// <param name="result">Destructor result to use.</param>
    /// <returns>Returns true if destructuring succeesfull, false otherwise.</returns>
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
    {
        List<LogEventProperty> logEventProperties = [];
        // Returning false for null lets Serilog fall back to its default handling.
        var valueType = value?.GetType();

        if (valueType == null)
        {
            result = null!;
            return false;
        }

        IEnumerable<PropertyInfo> properties;
        // Only objects implementing IDictionary<string, object> take this path. A
        // Dictionary<string, string>, for instance, is destructured through its declared
        // properties instead.
        if (value is IDictionary<string, object> dictionary)
        {
            // SAFE: We handle each value by type—sensitive ones get masked.
            HandleDictionaryProperties(dictionary, propertyValueFactory, logEventProperties);
        }
        else
        {
            // DeclaredProperties lists only the properties declared on the runtime type itself, so
            // inherited properties are not included.
            properties = valueType.GetTypeInfo().DeclaredProperties;
            ProcessProperties(value!, propertyValueFactory, properties, logEventProperties);
        }

        result = new StructureValue(logEventProperties);
        return true;
    }

    /// <summary>
    /// Processes the properties of the dressed object and creates log event properties out of them.
    /// </summary>
    /// <param name="value">Object that is being destructured.</param>
    /// <param name="propertyValueFactory">Factory that is used to create <see cref="LogEventPropertyValue"/>.</param>
    /// <param name="properties">Object properties to go through.</param>
    /// <param name="logEventProperties">Final collection of log event properties that is going to be used as a result.</param>
    private void ProcessProperties(
        object value,
        ILogEventPropertyValueFactory propertyValueFactory,
        IEnumerable<PropertyInfo> properties,
        List<LogEventProperty> logEventProperties)
    {
        foreach (var propertyInfo in properties)
        {
            // The match is on the exact property name, so other casings such as "value" fall to
            // the default branch.
            switch (propertyInfo.Name)
            {
                case "Value":
                    HandleSensitiveProperties(value, propertyInfo, propertyValueFactory, logEventProperties);
                    break;
                case "ValueCompound":
                    HandleValueCompoundProperty(value, propertyInfo, propertyValueFactory, logEventProperties);
                    break;
                default:
                    HandleNonSensitiveProperties(value, propertyInfo, propertyValueFactory, logEventProperties);
                    break;
            }
        }
    }

    /// <summary>
    /// Handles properties that are considered sensitive by masking it and adding it to log event properties.
    /// </summary>
    /// <param name="value">Object that is being destructured.</param>
    /// <param name="propertyInfo">Property that was found to be Sensitive type.</param>
    /// <param name="propertyValueFactory">Factory that is used to create <see cref="LogEventPropertyValue"/>.</param>
    /// <param name="logEventProperties">Final collection of log event properties that is going to be used as a result.</param>
    private void HandleSensitiveProperties(
        object value,
        PropertyInfo propertyInfo,
        ILogEventPropertyValueFactory propertyValueFactory,
        List<LogEventProperty> logEventProperties)
    {
        // Look for property "Value" inside object marked as sensitive, if that Value is reserved name it gets masked.
        if (propertyInfo.Name == "Value")
        {
            var parentType = propertyInfo.DeclaringType;
            if (parentType == null)
            {
                return;
            }

            var typeInfo = parentType.GetTypeInfo();
            // The sibling Name property decides masking. Name "password", for example, turns Value
            // into "******". This lookup is exact and case-sensitive, unlike IsTextSensitive. A
            // type without a Name property has its Value logged as is.
            var keyProperty = typeInfo.DeclaredProperties.FirstOrDefault(x => x.Name == "Name");
            var nameValue = keyProperty?.GetValue(value);
            if (SensitiveDataProperties.PropertiesToMask.Contains(nameValue!))
            {
                logEventProperties.Add(new LogEventProperty(propertyInfo.Name, propertyValueFactory.CreatePropertyValue("******")));
            }
            else
            {
                logEventProperties.Add(new LogEventProperty(propertyInfo.Name, propertyValueFactory.CreatePropertyValue(propertyInfo.GetValue(value))));
            }
        }
    }

    /// <summary>
    /// Handles properties that are NOT considered sensitive by doing nothing and adding it to log event properties.
    /// </summary>
    /// <param name="value">Object that is being destructured.</param>
    /// <param name="propertyInfo">Property that was found to be not sensitive type.</param>
    /// <param name="propertyValueFactory">Factory that is used to create <see cref="LogEventPropertyValue"/>.</param>
    /// <param name="logEventProperties">Final collection of log event properties that is going to be used as a result.</param>
    private void HandleNonSensitiveProperties(
        object value,
        PropertyInfo propertyInfo,
        ILogEventPropertyValueFactory propertyValueFactory,
        List<LogEventProperty> logEventProperties)
    {
        // Apply intelligent JWT token masking for properties that are named as JWT tokens.
        if (propertyInfo.Name is "JWT" or "TenantToken" or "JwtToken")
        {
            var tokenValue = propertyInfo.GetValue(value) as string;
            // A null or empty token leaves the property out of the result entirely.
            if (!string.IsNullOrEmpty(tokenValue))
            {
                logEventProperties.Add(new LogEventProperty(
                    propertyInfo.Name,
                    propertyValueFactory.CreatePropertyValue(DataMaskerHelper.MaskAndTruncateToken(tokenValue, 20))));
            }
        }
        else
        {
            // Continue as normal for non-sensitive properties.
            logEventProperties.Add(new LogEventProperty(propertyInfo.Name, propertyValueFactory.CreatePropertyValue(propertyInfo.GetValue(value))));
        }
    }

    /// <summary>
    /// Handles properties such as valueCompound object that can contain sensitive information inside of it, by serializing and running it though string masking method that solves sensitivity issues.
    /// </summary>
    /// <param name="value">Object that is being destructured.</param>
    /// <param name="propertyInfo">Property that was found to be valueCompound type.</param>
    /// <param name="propertyValueFactory">Factory that is used to create <see cref="LogEventPropertyValue"/>.</param>
    /// <param name="logEventProperties">Final collection of log event properties that is going to be used as a result.</param>
    private void HandleValueCompoundProperty(
        object value,
        PropertyInfo propertyInfo,
        ILogEventPropertyValueFactory propertyValueFactory,
        List<LogEventProperty> logEventProperties)
    {
        // ValueCompound object needs special treatment because it can contain sensitive data inside of it.
        var valueCompoundJson = JsonSerializer.Serialize(propertyInfo.GetValue(value), DefaultJsonOptions.Serialize);
        // The compound is logged as a masked JSON string, not as a nested structure.
        logEventProperties.Add(new LogEventProperty(
            propertyInfo.Name,
            propertyValueFactory.CreatePropertyValue(DataMaskerHelper.MaskSensitiveData(valueCompoundJson))));
    }

    /// <summary>
    /// Recursively checks if the provided text or its individual components are sensitive.
    /// Example cases handled: "behaviour.Token", "license_Password", "device-Key", "user:Secret", "order.Password", "Token", "Key".
    /// </summary>
    /// <param name="text">The string to check for sensitivity.</param>
    /// <returns>True if the text or any of its components are sensitive, false otherwise.</returns>
    private static bool IsTextSensitive(string text)
    {
        // Check if the text itself is in the sensitive list (case-insensitive).
        if (SensitiveDataProperties.PropertiesToMask.Contains(text, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        // Split text using common separators.
        return text.Split(commonSeparators, StringSplitOptions.RemoveEmptyEntries).Any(part => SensitiveDataProperties.PropertiesToMask.Contains(part, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every key appears in the output; only the value of a sensitive entry is replaced by the
    /// mask.
    /// </summary>
    private static void HandleDictionaryProperties(IDictionary<string, object> dictionary,
        ILogEventPropertyValueFactory propertyValueFactory,
        List<LogEventProperty> logEventProperties)
    {
        foreach (var (key, value) in dictionary)
        {
            // The key "license_Password" is masked because its part "Password" matches "password"
            // ignoring case. A string value such as "reset token" also masks its entry, through
            // the part "token".
            if (IsDictionaryKeyOrValueSensitive(key, value))
            {
                logEventProperties.Add(new LogEventProperty(key, propertyValueFactory.CreatePropertyValue("******")));
            }
            else
            {
                // use Serilog to destructure normally if not sensitive
                logEventProperties.Add(new LogEventProperty(key, propertyValueFactory.CreatePropertyValue(value)));
            }
        }
    }

    private static bool IsDictionaryKeyOrValueSensitive(string key, object? value)
    {
        // Check key
        if (IsTextSensitive(key))
        {
            return true;
        }

        // Check value, but only when it's safe to (i.e., it's a string);
        // otherwise, you might be evaluating properties of a foreign type.
        return value is string stringValue && IsTextSensitive(stringValue);
    }
}

/// <summary>
/// Class that contains reserved property names to be masked.
/// </summary>
public static class SensitiveDataProperties
{
    /// <summary>
    /// IsTextSensitive matches these entries ignoring case, but HandleSensitiveProperties matches
    /// them exactly. Multi-word entries such as "WiFi Password" match a whole key before it is
    /// split.
    /// </summary>
    public static readonly List<string> PropertiesToMask =
    [
        "jwt",
        "JWT",
        "jwtToken",
        "JWTToken",
        "password",
        "token",
        "Token",
        "clientsecret",
        "secret",
        "devicekey",
        "DeviceKey",
        "TokenToken",
        "tokentoken",
        "Old password",
        "New password",
        "DeviceKey",
        "ServerPublicKey",
        "secret",
        "Provision Server Password",
        "WiFi Password",
        "WiFi Client Cert Password",
        "Login Password",
        "analyticsKey"
    ];

    public const string Mask = "******";
    public const string ShortMask = "***";
}
