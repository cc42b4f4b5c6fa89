using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// Polls the device after a setting write until the reported value matches the request. Returns the
/// matching setting, returns null when the value cannot be read, and throws after MaxRetryAttempts
/// mismatches.
/// </summary>
public sealed class SettingVerifier : ISettingVerifier
{
    #region Fields

    private ILogger<SettingVerifier> logger;

    private readonly int retryIntervalMilliseconds;
    /// <summary>
    /// With the default 500 ms interval, five attempts give the device at least 2.5 s of waiting,
    /// plus read time, before verification fails.
    /// </summary>
    private const int MaxRetryAttempts = 5;

    #endregion

    #region Public methods

    public SettingVerifier(ILogger<SettingVerifier> logger, IOptions<SettingVerifierOptions> options)
    {
        this.logger = logger;
        retryIntervalMilliseconds = options.Value.RetryIntervalMilliseconds;
    }

    /// <summary>
    /// The delay comes before every read, including the first, so nothing is read until one
    /// interval has passed. Cancellation during the delay propagates to the caller.
    /// </summary>
    public async Task<Setting?> VerifySettingHasBeenSetAsync(
        Func<CancellationToken, Task<Setting>> getCurrentSettingAsync,
        DeviceSettingRequestData settingRequestData,
        CancellationToken cancellationToken)
    {
        int attemptNumber = 1;
        while (attemptNumber <= MaxRetryAttempts)
        {
            logger.LogTrace(
                "Attempt {Attempt} to verify setting {SettingName} change.",
                attemptNumber,
                settingRequestData.SettingName);

            // Wait for the device to update the setting before retrieving the setting value again
            await Task.Delay(retryIntervalMilliseconds, cancellationToken);
            Setting currentSetting;
            try
            {
                // Any exception here ends verification with null instead of a retry, including
                // cancellation raised by the getter.
                currentSetting = await getCurrentSettingAsync(cancellationToken);
            }
            catch (Exception e)
            {
                logger.LogTrace(
                    e,
                    "Error getting current {SettingName} setting. Setting unverifiable and will be treated as set.",
                    settingRequestData.SettingName);
                // Null means unverified; the log message states it is treated as set, which is
                // different from the mismatch outcome.
                return null;
            }

            // Verify the setting value has been changed
            if (IsSettingEqual(currentSetting, settingRequestData))
            {
                logger.LogTrace(
                    "Setting {SettingName} for device {DevicePath} changed and verified.",
                    settingRequestData.SettingName,
                    settingRequestData.Path);
                return currentSetting;
            }

            // A mismatch is not an error; it only uses up an attempt.
            attemptNumber++;
        }

        // Reached only after every attempt read a value that did not match.
        throw new InvalidOperationException(
            $"After {MaxRetryAttempts} attempts, the correct setting value for " +
            $"{settingRequestData.SettingName} for device {settingRequestData.Path} could not be verified.");
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Performs a strict comparison of the setting value with the value in the setting request data.
    /// This strictness might lead to setting value comparison failures where the values may be requested in a
    /// different order than they are shown in the GenericLensDeviceControl.
    /// </summary>
    private static bool IsSettingEqual(Setting setting, DeviceSettingRequestData settingRequestData)
    {
        //auto means that the setting is computed automatically, in which case device doesn't return the computer value
        if (settingRequestData.AutoMode && setting.AutoMode)
        {
            // Auto mode on only one side falls through to the value comparisons below.
            return true;
        }
        else if (settingRequestData.SettingValue != null)
        {
            // The first populated typed field on the device setting decides the comparison. A
            // failed parse moves on to the next type, e.g. ValueLong set and "abc" sent skips to
            // the int check.
            var sentValue = settingRequestData.SettingValue.ToString()!;
            // The sentValue string is compared based on the setting value type.

            // Check for long first. boolean.TryPare and long.TryParse would both succeed for "0" and "1".
            if (setting.ValueLong != null && long.TryParse(sentValue, out long longResult))
            {
                return setting.ValueLong == longResult;
            }

            // The request is parsed as long here too, so a value outside int range compares
            // unequal instead of failing to parse.
            if (setting.ValueInt != null && long.TryParse(sentValue, out long intResult))
            {
                return setting.ValueInt == intResult;
            }

            if (setting.ValueBool != null && bool.TryParse(sentValue, out bool boolResult))
            {
                return setting.ValueBool == boolResult;
            }

            // An empty ValueString is skipped. The match ignores case, so "Auto" matches "auto".
            if (!string.IsNullOrEmpty(setting.ValueString))
            {
                return string.Equals(
                    setting.ValueString,
                    sentValue,
                    StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrEmpty(setting.ValueEnum))
            {
                return string.Equals(
                    setting.ValueEnum,
                    sentValue,
                    StringComparison.OrdinalIgnoreCase);
            }

            // When the settingValue is a CompressionPortalRegion[] sent to
            // Compression/CompressionPortalRegionList, SettingValue will have a JsonElement value
            if (setting.ValueStructArray != null && !string.IsNullOrEmpty(sentValue))
            {
                try
                {
                    // sentValue must be JSON for a jagged array of compound values. Anything else
                    // raises JsonException and counts as a mismatch.
                    var settingSent =
                        JsonSerializer.Deserialize<BusListSettingsValueCompound[][]>(sentValue);

                    // Verify the setting value has changed to the provided nonnull structure
                    return Utilities.Utilities.NullableJaggedArrayEquals(setting.ValueStructArray, settingSent);
                }
                catch (JsonException)
                {
                    // Treat a JsonException as indicating a mismatch.
                    // SettingVerifier.VerifySettingHasBeenSetAsync will handle this false value
                    // by retrying and eventually throwing an exception if the structures never match.
                    return false;
                }
            }
        }

        // Check whether the order of the modified values are the same in the setting value and the setting 
        // requested. The order of properties in settingRequested may be different from the order in settingValue.
        if (settingRequestData.SettingValueCompound != null)
        {
            // Reached when SettingValue is null or none of the typed comparisons applied.
            return CompoundValuesSequenceEquals(setting, settingRequestData);
        }

        // No comparable value counts as a mismatch, so the caller retries and eventually throws.
        return false;
    }

    /// <summary>
    /// Compare the setting values requested to setting values in the GenericLensDeviceControl. This tolerates
    /// differences in reported order between the setting value and the setting requested. Only returns true
    /// when the they are the exact same sequence of property names and property values in both setting request
    /// and setting value.
    /// </summary>
    private static bool CompoundValuesSequenceEquals(Setting setting, DeviceSettingRequestData settingRequestData)
    {
        var settingValue = setting.ValueCompound;
        var settingRequested = settingRequestData.SettingValueCompound;

        // Check that both are not null before comparison to avoid null reference exceptions
        if (settingValue == null || settingRequested == null)
        {
            // Both null counts as equal; exactly one null does not.
            return settingValue == settingRequested;
        }

        // Some properties are readable but only used by camera devices when SETTING them, so we must filter someones
        // get the readable values and normalize the readable values by removing them. These same values are considered
        // read-only and must be normalized by order.
        var readableSettingRequested = FilterReadableSettings(settingRequested, setting.Meta);

        // Normalize both lists by ordering lexicographically on the setting property name and by making all strings
        // in both lists lower case to match ValnenexLens behavior of lowering string values on its own.
        return NormalizeCompoundValues(
            FilterModifiedSettings(settingValue, readableSettingRequested)).SequenceEqual(
                NormalizeCompoundValues(readableSettingRequested));
    }

    /// <summary>
    /// This method normalizes the readable values by ordering lexicographically
    /// on the setting property name and by making all string values in the list
    /// all lower case to match ValnenexLens behavior of lowering string values on its own.
    /// </summary>
    private static IEnumerable<BusListSettingsValueCompound> NormalizeCompoundValues(
        IEnumerable<BusListSettingsValueCompound> compoundValues)
    {
        // The order of properties in settingRequested may be different from the order in settingValue.
        return compoundValues.OrderBy(item => item.Name)
                             .Select(item =>
                             {
                                 // Copied with `with` so lowering the strings does not alter the
                                 // caller's items.
                                 var normalizedItem = item with { };
                                 // Each field falls back to the other, so "High" sent as
                                 // ValueString and "HIGH" reported as ValueEnum both become "high"
                                 // in both fields.
                                 normalizedItem.ValueString = item.ValueString?.ToLower() ?? item.ValueEnum?.ToLower();
                                 normalizedItem.ValueEnum = item.ValueEnum?.ToLower() ?? item.ValueString?.ToLower();
                                 return normalizedItem;
                             });
    }

    /// <summary>
    /// Sometimes a setting value request is received with a property name (ColorTemperature) that is tagged by the
    /// meta as readable (Readable: true) and not settable. An example of this is Portal's
    /// CompressionPortalRegion.ColorTemperature. In these cases, we want to remove the read-only setting request
    /// properties from SettingValueCompound since the value may not be verifiable, for example if the
    /// setting value request is sent when the current is in a different region.
    /// </summary>
    private static IEnumerable<BusListSettingsValueCompound> FilterReadableSettings(
        IEnumerable<BusListSettingsValueCompound> settingRequested,
        BusListSettingsMetadata settingMeta)
    {
        // Metadata names must be unique, or ToDictionary throws. A null name is keyed as "".
        var metaDict = settingMeta.Compound?.ToDictionary(m => m?.Name ?? "");

        // Missing or empty metadata keeps every requested item.
        return metaDict is null || metaDict.Count == 0
            ? settingRequested
            : settingRequested.Where(item => metaDict.GetValueOrDefault(item.Name, new()).IsReadable != true);
    }

    /// <summary>
    /// Ensures that the setting value only modified properties that are in the setting requested. Comparing the
    /// full list of setting value properties may yield false mismatches due to all properties of a setting
    /// being returned as part of a setting request, regardless of if the property was changed (PDLPORT-6227).
    /// </summary>
    private static IEnumerable<BusListSettingsValueCompound> FilterModifiedSettings(
        IEnumerable<BusListSettingsValueCompound> settingValue,
        IEnumerable<BusListSettingsValueCompound> settingRequested)
    {
        // Deferred query, enumerated again for each device item.
        var modifiedSettings = settingRequested.Select(s => s.Name);
        // Device properties not named in the request are dropped. A requested name the device did
        // not report makes the left sequence shorter, so SequenceEqual fails.
        return settingValue.Where(item => modifiedSettings.Contains(item.Name))
                           .OrderBy(item => item.Name);
    }

    /// <summary>
    /// Some items in settingRequested may have had their value enum case adjusted on the POST, so their string or
    /// enum value is taken over from the matching item in settingValue.
    /// </summary>
    private static List<BusListSettingsValueCompound> NormalizeSettingValues(
        IEnumerable<BusListSettingsValueCompound> settingRequested,
        IEnumerable<BusListSettingsValueCompound> settingValue)
    {
        var referenceDict = settingValue.ToDictionary(r => r.Name);
        return settingRequested
            .Select(item =>
            {
                if (referenceDict.TryGetValue(item.Name, out var matchingCompReg))
                {
                    if (matchingCompReg.ValueString is not null && matchingCompReg.ValueEnum is not null)
                    {
                        return item;
                    }
                    else if (matchingCompReg.ValueString is not null && item.ValueString is not null)
                    {
                        return item with { ValueEnum = matchingCompReg.ValueEnum };
                    }
                    else if (matchingCompReg.ValueEnum is not null && item.ValueEnum is not null)
                    {
                        return item with { ValueString = matchingCompReg.ValueString };
                    }
                }
                return item;
            })
            .ToList();
    }

    #endregion
}
