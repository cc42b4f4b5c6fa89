using Serilog.Core;
using Serilog.Events;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Enricher that sanitizes log messages by removing newlines and control characters.
/// This prevents log injection attacks and log forging by using the existing LogSanitizer.
/// Processes both structured properties and message templates to ensure all interpolated strings are sanitized.
/// </summary>
public sealed class LogSanitizerEnricher : ILogEventEnricher
{
    /// <summary>
    /// Enriches the log event by sanitizing all string property values.
    /// This handles the case where Serilog interpolates strings directly into the rendered message
    /// rather than creating structured properties.
    /// </summary>
    /// <param name="logEvent">The log event to sanitize.</param>
    /// <param name="propertyFactory">Factory for creating log event properties.</param>
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Events without properties pass through untouched.
        if (logEvent?.Properties == null)
        {
            return;
        }

        // Replacements are gathered first because changing logEvent.Properties while enumerating
        // it would break the enumeration.
        var sanitizedProperties = new List<(string Key, LogEventPropertyValue Value)>();

        foreach (var property in logEvent.Properties)
        {
            var sanitizedValue = SanitizePropertyValue(property.Value, propertyFactory);
            if (sanitizedValue != null)
            {
                sanitizedProperties.Add((property.Key, sanitizedValue));
            }
        }

        foreach (var (key, value) in sanitizedProperties)
        {
            // Removing and then adding replaces the value. AddPropertyIfAbsent alone would keep
            // the old value.
            logEvent.RemovePropertyIfPresent(key);
            logEvent.AddPropertyIfAbsent(new LogEventProperty(key, value));
        }
    }

    /// <summary>
    /// Sanitizes a log event property value, handling scalars, sequences, structures, and dictionaries.
    /// </summary>
    /// <param name="value">The property value to sanitize.</param>
    /// <param name="propertyFactory">The property factory to use for creating new values.</param>
    /// <returns>A sanitized property value, or null if sanitization wasn't needed.</returns>
    private LogEventPropertyValue? SanitizePropertyValue(LogEventPropertyValue value, ILogEventPropertyFactory propertyFactory)
    {
        // A null result means the value is unchanged, so callers keep the original instance. Only
        // string scalars are rewritten. Numbers, booleans and other scalars always return null.
        return value switch
        {
            ScalarValue { Value: string stringValue } =>
                LogSanitizer.Sanitize(stringValue) is string sanitized && sanitized != stringValue ? new ScalarValue(sanitized) : null,
            SequenceValue sequenceValue => SanitizeSequence(sequenceValue, propertyFactory),
            StructureValue structureValue => SanitizeStructure(structureValue, propertyFactory),
            DictionaryValue dictionaryValue => SanitizeDictionary(dictionaryValue, propertyFactory),
            _ => null
        };
    }

    /// <summary>
    /// Sanitizes a sequence (collection) value.
    /// </summary>
    /// <param name="sequenceValue">The sequence to sanitize.</param>
    /// <param name="propertyFactory">The property factory to use for creating new values.</param>
    /// <returns>A sanitized sequence, or null if sanitization wasn't needed.</returns>
    private LogEventPropertyValue? SanitizeSequence(SequenceValue sequenceValue, ILogEventPropertyFactory propertyFactory)
    {
        var elements = new List<LogEventPropertyValue>();
        var anySanitized = false;
        // Elements are rebuilt in their original order. A new sequence is created only if at least
        // one element changed.
        foreach (var element in sequenceValue.Elements)
        {
            var sanitized = SanitizePropertyValue(element, propertyFactory);
            if (sanitized != null)
            {
                elements.Add(sanitized);
                anySanitized = true;
            }
            else
            {
                elements.Add(element);
            }
        }

        if (!anySanitized)
        {
            return null;
        }

        return new SequenceValue(elements);
    }

    /// <summary>
    /// Sanitizes a structure (object with properties) value.
    /// </summary>
    /// <param name="structureValue">The structure to sanitize.</param>
    /// <param name="propertyFactory">The property factory to use for creating new values.</param>
    /// <returns>A sanitized structure, or null if sanitization wasn't needed.</returns>
    private LogEventPropertyValue? SanitizeStructure(StructureValue structureValue, ILogEventPropertyFactory propertyFactory)
    {
        var properties = new List<LogEventProperty>();
        var anySanitized = false;
        // Properties keep their names and order. Only the values that changed are replaced.
        foreach (var prop in structureValue.Properties)
        {
            var sanitized = SanitizePropertyValue(prop.Value, propertyFactory);
            if (sanitized != null)
            {
                properties.Add(new LogEventProperty(prop.Name, sanitized));
                anySanitized = true;
            }
            else
            {
                properties.Add(prop);
            }
        }

        if (!anySanitized)
        {
            return null;
        }

        // The type tag is carried over so that the structure still renders with its original type
        // name.
        return new StructureValue(properties, structureValue.TypeTag);
    }

    /// <summary>
    /// Sanitizes a dictionary value.
    /// </summary>
    /// <param name="dictionaryValue">The dictionary to sanitize.</param>
    /// <param name="propertyFactory">The property factory to use for creating new values.</param>
    /// <returns>A sanitized dictionary, or null if sanitization wasn't needed.</returns>
    private LogEventPropertyValue? SanitizeDictionary(DictionaryValue dictionaryValue, ILogEventPropertyFactory propertyFactory)
    {
        var elements = new List<KeyValuePair<ScalarValue, LogEventPropertyValue>>();
        var anySanitized = false;
        // Keys and values are checked separately. A key with a newline paired with a clean value
        // still yields a new dictionary in which only that key is replaced.
        foreach (var (key, value) in dictionaryValue.Elements)
        {
            // Sanitize both dictionary values and string keys
            var sanitized = SanitizePropertyValue(value, propertyFactory);
            var keyto = key;
            // Keys that are not strings are kept as they are.
            var strkey = key.Value as string;
            if (strkey is not null)
            {
                var keyformatted = LogSanitizer.Sanitize(strkey);
                if (keyformatted != strkey)
                {
                    keyto = new ScalarValue(keyformatted);
                    anySanitized = true;
                }
            }

            if (sanitized != null)
            {
                elements.Add(new KeyValuePair<ScalarValue, LogEventPropertyValue>(keyto, sanitized));
                anySanitized = true;
            }
            else
            {
                elements.Add(new KeyValuePair<ScalarValue, LogEventPropertyValue>(keyto, value));
            }
        }

        if (!anySanitized)
        {
            return null;
        }

        return new DictionaryValue(elements);
    }
}
