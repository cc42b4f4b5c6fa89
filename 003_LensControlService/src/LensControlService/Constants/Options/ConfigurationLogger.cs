using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LensControlService.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// Builds one multi-line Information entry listing config file errors, providers, and every leaf
/// value with the provider that supplied it.
/// </summary>
public sealed class ConfigurationLogger
{
    /// <summary>
    /// Length of the setting name and separator, e.g. "Sectionname__Settingname: Settingvalue" <br />
    /// Tweak this to have nicely aligned columns between them
    /// <br />
    /// All settings are concatenated as strings, so quotes are not logged
    /// </summary>
    private const int PadRight = 60;
    private const string Indentation = "  ";
    private const string UnknownProviderName = "Unknown";

    /// <summary>
    ///  Logs the service configuration settings at service start up.
    /// </summary>
    public static void LogConfigurationSettings(ILogger logger,
        IConfiguration configuration,
        List<string> configFilesErrorMessages)
    {
        // If logging is turned off, skip logging config
        if (!logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        // Written as its own entry before the root check, so it appears even when the check below
        // fails.
        logger.LogInformation("********************************************************************************************************************");

        // The provider list and per-key source lookup need IConfigurationRoot. Any other
        // IConfiguration only gets the error entry.
        if (configuration is not IConfigurationRoot configurationRoot)
        {
            logger.LogError("Configuration is not an IConfigurationRoot");
            return; // Shouldn't happen since it's what one gets when injecting IConfiguration
        }

        var logBuilder = new StringBuilder();
        logBuilder.AppendLine("********** Service Configuration At Start *****************");

        AppendConfigFileErrors(logger, logBuilder, configFilesErrorMessages);
        logBuilder.AppendLine(); // newline

        AppendConfigProviders(logBuilder, configurationRoot);
        logBuilder.AppendLine(); // newline

        AppendConfigValues(logBuilder, configurationRoot, PadRight);
        logBuilder.AppendLine(); // newline

        logBuilder.AppendLine("********** End Of Service Configuration At Start **********");
        logger.LogInformation(logBuilder.ToString());
    }

    private static void AppendConfigFileErrors(ILogger logger, StringBuilder logBuilder,
        List<string> configFilesErrorMessages)
    {
        // Only log errors if error logging is turned on
        if (!logger.IsEnabled(LogLevel.Error) || !configFilesErrorMessages.Any())
        {
            return;
        }

        logBuilder.AppendLine("Config Files Errors:");
        configFilesErrorMessages.ForEach(error => logBuilder.AppendLine($"{Indentation}{error}"));
    }

    private static void AppendConfigProviders(StringBuilder logBuilder, IConfigurationRoot configurationRoot)
    {
        logBuilder.AppendLine("Config Providers:");
        var index = 1;
        foreach (var provider in configurationRoot.Providers)
        {
            // JSON providers show their file path and reload flag. Other providers fall back to
            // ToString. Numbering starts at 1, in registration order.
            logBuilder.AppendLine(provider is JsonConfigurationProvider jsonProvider
                ? $"{Indentation}{index}. {jsonProvider.Source.Path} (reloadOnChange: {jsonProvider.Source.ReloadOnChange})"
                : $"{Indentation}{index}. {provider}");
            index++;
        }
    }

    /// <summary>
    /// Appends to the log the service configuration settings at service start up.
    /// </summary>
    private static void AppendConfigValues(StringBuilder logBuilder, IConfigurationRoot configuration, int padRight)
    {
        logBuilder.AppendLine("Config Values:");
        // Push every section into the stack to use DFS to reach the bottom of the tree with every section and pair of key-value.
        // Note that we're using an iterative approach instead of a recursive approach to simplify carrying over context (i.e. full key path) over every node without needing to bubble up the path from the stack.
        var childrenWithKeyPath = new Stack<(IConfigurationSection Section, string KeyPath)>(configuration.GetChildren().Select(section => (section, "")));
        // Reversed so the last-added provider, whose value wins in IConfiguration, comes first.
        // GetSourceDescription reports the first as the source.
        var providersOrdered = configuration.Providers.Reverse().ToList();
        while (childrenWithKeyPath.Count > 0)
        {
            var (section, keyPath) = childrenWithKeyPath.Pop();
            // Builds paths such as "Lens__CloudNetwork__PerRequestTimeoutSeconds". Top-level keys
            // get no prefix.
            var key = string.IsNullOrEmpty(keyPath) ? section.Key : keyPath + "__" + section.Key;
            
            foreach (var child in section.GetChildren())
            {
                childrenWithKeyPath.Push((child, key));
            }
            
            // Sections with children are only expanded. Only leaves are printed, including leaves
            // whose value is empty.
            if (section.GetChildren().Any())
            {
                continue;
            }
            
            AppendConfigSectionValue(logBuilder, section, key, providersOrdered, padRight);
        }
    }
    
    private static void AppendConfigSectionValue(StringBuilder logBuilder, IConfigurationSection section, string key,
        List<IConfigurationProvider> providersOrdered, int padRight)
    {
        var value = section.Value;
        // Providers store keys with ":" separators, so the logged path is converted back before
        // TryGet.
        var keyToSearch = key.Replace("__", ":");
        var sourceDescription = GetSourceDescription(providersOrdered.Where(p => p.TryGet(keyToSearch, out _)).ToList());
        // PadRight only pads and never truncates, e.g. "  Service__DisplayName: X" (25 chars)
        // becomes 60. Anything longer pushes the Source column right.
        logBuilder.AppendLine((Indentation + key + ": " + value).PadRight(padRight) + "  | Source: " + sourceDescription);
    }

    private static string GetSourceDescription(List<IConfigurationProvider> providersWithKey)
    {
        // No provider holds the key, e.g. a value produced without any of the listed providers.
        if (!providersWithKey.Any())
        {
            return UnknownProviderName;
        }

        var source = GetProviderName(providersWithKey.First());
        var otherSources = providersWithKey.Skip(1).Select(GetProviderName).ToList();
        var alsoIn = otherSources.Any()
            ? $" (also set in: '{string.Join("', '", otherSources)}')"
            : "";
        return $"'{source}'{alsoIn}";
    }

    private static string GetProviderName(IConfigurationProvider provider)
    {
        // A JSON source with a null path, or a null provider, is reported as "Unknown".
        return provider is JsonConfigurationProvider jsonProvider
            ? jsonProvider.Source?.Path ?? UnknownProviderName
            : provider?.ToString() ?? UnknownProviderName;
    }
}
