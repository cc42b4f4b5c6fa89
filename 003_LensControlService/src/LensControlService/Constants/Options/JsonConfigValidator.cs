using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LensControlService.Utilities.ConfigurationOptions;

public static class JsonConfigValidator
{
    /// <summary>
    /// Validates that a json file is well-formed JSON per the JSON grammar specification but otherwise unchecked <br />
    /// Trailing commas in collections are allowed
    /// </summary>
    public static bool IsValid(string fileName, string path, List<string> configFilesErrorMessages)
    {
        var options = new JsonDocumentOptions
        {
            AllowTrailingCommas = true
        };
        try
        {
            var filePath = Path.Combine(path, fileName);
            if (!File.Exists(filePath))
            {
                return false; // this is allowed to be false, since users are not yet required to have app settings files
            }

            var json = File.ReadAllText(filePath);
            // Parsed only to check syntax. The document is disposed at once, returning its pooled
            // memory.
            using var _ = JsonDocument.Parse(json, options);
            return true;
        }
        catch (Exception ex)
        {
            configFilesErrorMessages.Add($"Configuration file: {fileName} at path {path} failed to load with exception: {ex.Message}");
            return false;
        }
    }
}
