using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

using Microsoft.Extensions.Logging;

using System.Globalization;

namespace LensControlService.Devices.Device;

/// <summary>
/// Maps a device's reported firmware and component versions to a published cloud firmware version.
/// The score table and log id are per instance.
/// </summary>
internal sealed class FuzzyCloudFirmwareMatcher
{
    private ILogger logger;
    private IGraphQlQuery graphQlQuery;
    private readonly Dictionary<string, int> versionToScore;
    private string id = "";

    public FuzzyCloudFirmwareMatcher(ILogger logger, IGraphQlQuery graphQlQuery)
    {
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
        versionToScore = [];
    }

    /// <summary>
    /// Cloud query failures and unusable cloud data return the reported version, or its prefix
    /// resolution. An empty string means neither version nor components picked one, or an
    /// unexpected exception occurred.
    /// </summary>
    internal async Task<string> GetFirmwareVersionAsync(
        string lensPid, List<DeviceComponentInput> deviceComponentCloudInput,
        string currentVersion, FirmwareComponentsVersions deviceComponents, CancellationToken cancellationToken)
    {
        try
        {
            // A new id on each call ties together the log lines of one lookup.
            id = Identifier.New(8);
            logger.LogDebug("[{Id}] Looking for best firmware version for PID \"{Lenspid}\", firmware \"{Currentversion}\"" +
                " with components {Devicecomponents}", id, lensPid, currentVersion, deviceComponents);

            MatchedFirmwareResponse firmwareData;
            try
            {
                firmwareData = await graphQlQuery.GetMatchedFirmwareVersionAsync(deviceComponentCloudInput, lensPid, currentVersion, cancellationToken);
            }
            catch
            {
                // The cloud query failed. If a single-segment version is available,
                // try to resolve it to a full cloud firmware version by prefix.
                string prefixSource = GetVersionForPrefixLookup(currentVersion, deviceComponents);
                if (!string.IsNullOrEmpty(prefixSource))
                {
                    return await TryResolveByPrefixAsync(lensPid, prefixSource, cancellationToken);
                }

                return currentVersion;
            }

            if (firmwareData.HardwareProduct is null)
            {
                // The cloud could not return the hardware product.
                // If it returned a matched version, use it (resolving single-segment versions by prefix).
                string matchedVersion = firmwareData.MatchedVersion;
                if (!string.IsNullOrWhiteSpace(matchedVersion))
                {
                    // A version without a dot is single-segment, e.g. "7154". It is expanded to
                    // the first cloud version that starts with "7154.".
                    if (!matchedVersion.Contains('.'))
                    {
                        return await TryResolveByPrefixAsync(lensPid, matchedVersion, cancellationToken);
                    }

                    return matchedVersion;
                }

                // Also try prefix lookup from the *provided* version if it's a single-segment reference.
                string fallbackPrefixSource = GetVersionForPrefixLookup(currentVersion, deviceComponents);
                if (!string.IsNullOrEmpty(fallbackPrefixSource))
                {
                    return await TryResolveByPrefixAsync(lensPid, fallbackPrefixSource, cancellationToken);
                }

                return firmwareData.MatchedVersion;
            }

            if (deviceComponents.IsEmpty())
            {
                // Without component versions, resolve the firmware version against published cloud versions.
                return await TryResolveByPrefixAsync(lensPid, currentVersion, cancellationToken);
            }

            logger.LogDebug("Start Cloudless firmware Matcher for {Lenspid} with reported version {Currentversion}", lensPid, currentVersion);
            List<(string cloudVersion, FirmwareComponentsVersions components)> allCloudFirmwareData;
            try
            {
                // Transform the nested list into a more usable format and remove duplicate entries.
                allCloudFirmwareData = firmwareData.HardwareProduct.SoftwareReleases.Edges
                    .Select(e => (e.Node.Version,
                        FirmwareComponentsVersionsParsers.FromRulesJsonDocument(e.Node.ProductBuild.Rules.Document)))
                    .Distinct().ToList();
            }
            catch
            {
                // A malformed rules document keeps the reported version instead of guessing from
                // components.
                return currentVersion;
            }

            if (!allCloudFirmwareData.Any())
            {
                return currentVersion;
            }

            // If a comparison throws, the exact-match step is skipped and processing falls through
            // to the single-version and component checks.
            try
            {
                // First, check if the current version is exactly the same as one of the cloud firmware versions
                var directMatch = allCloudFirmwareData.FirstOrDefault(d => VersionsHelper.Compare(d.cloudVersion, currentVersion) == 0).cloudVersion;

                if (!string.IsNullOrEmpty(directMatch))
                {
                    logger.LogDebug("[{Id}] Current version \"{Currentversion}\" verified with cloud firmware \"{Matchingcloudfirmware}\"", id, currentVersion, directMatch);
                    return directMatch;
                }
            }
            catch { }

            // Option 2, if there is just one firmware version available in the cloud, keep the current version.
            if (OnlyOneAvailableVersionAndCurrentVersionIsNotEmpty(currentVersion, allCloudFirmwareData))
            {
                // A sole cloud version keeps the reported version even though the two did not
                // compare equal.
                return currentVersion!;
            }

            // Version can't be used, look at components
            var bestVersion = FindBestMatchingFirmware(allCloudFirmwareData, deviceComponents);

            if (!string.IsNullOrEmpty(bestVersion))
            {
                logger.LogDebug("[{Id}] Found cloud firmware \"{Bestversion}\"", id, bestVersion);
                return bestVersion;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Id}] Error while getting cloud firmware", id);
        }

        logger.LogDebug("[{Id}] Could not find cloud firmware", id);

        // An empty string, not currentVersion, signals that nothing identified a cloud firmware.
        return "";
    }

    /// <summary>
    /// Returns the version string that should be used for the cloud prefix lookup.
    /// <para>
    /// Two cases are handled:
    /// </para>
    /// <list type="number">
    /// <item><description>
    /// The device firmware version is already a single-segment prefix (e.g. <c>"7154"</c>).
    /// </description></item>
    /// <item><description>
    /// The device firmware version is empty, but the primary component version is a single-segment prefix.
    /// </description></item>
    /// </list>
    /// <para>
    /// Returns an empty string when no prefix can be derived.
    /// </para>
    /// </summary>
    private static string GetVersionForPrefixLookup(
        string? currentVersion, FirmwareComponentsVersions deviceComponents)
    {
        // Case 1: firmware version itself is a single-segment prefix.
        if (!string.IsNullOrWhiteSpace(currentVersion) && !currentVersion.Contains('.'))
        {
            return currentVersion;
        }

        // Case 2: firmware version is empty — fall back to the primary component version
        // if it is a single-segment prefix.
        if (string.IsNullOrWhiteSpace(currentVersion))
        {
            string componentVersion = GetPrimaryComponentVersion(deviceComponents);
            if (!string.IsNullOrEmpty(componentVersion) && !componentVersion.Contains('.'))
            {
                return componentVersion;
            }
        }

        return "";
    }

    /// <summary>
    /// Returns the first non-empty component version among USB, Base, Headset and Bluetooth.
    /// </summary>
    private static string GetPrimaryComponentVersion(FirmwareComponentsVersions components)
    {
        // The check order sets priority: USB, then Base, Headset and Bluetooth.
        if (!string.IsNullOrEmpty(components.Usb)) return components.Usb;
        if (!string.IsNullOrEmpty(components.Base)) return components.Base;
        if (!string.IsNullOrEmpty(components.Headset)) return components.Headset;
        if (!string.IsNullOrEmpty(components.Bluetooth)) return components.Bluetooth;
        return "";
    }

    /// <summary>
    /// Queries all cloud firmware versions for the given PID and returns the full firmware version
    /// whose version string starts with <paramref name="currentVersion"/> + ".".
    /// Returns <paramref name="currentVersion"/> unchanged if no match is found.
    /// </summary>
    private async Task<string> TryResolveByPrefixAsync(
        string lensPid, string currentVersion, CancellationToken cancellationToken)
    {
        // Does nothing when currentVersion is blank or already a full version
        if (string.IsNullOrWhiteSpace(currentVersion) || currentVersion.Contains('.'))
        {
            return currentVersion;
        }
        try
        {
            FirmwareResponse firmwareData = await graphQlQuery.GetAllFirmwareVersionsAsync(lensPid, cancellationToken);
            // The dot keeps "715" from matching "7154.1". The first match in cloud order wins, not
            // the highest version.
            string prefix = currentVersion + ".";
            string? resolved = firmwareData?.HardwareProduct?.SoftwareReleases?.Edges
                ?.FirstOrDefault(e => e.Node?.Version?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)
                ?.Node?.Version;

            if (!string.IsNullOrEmpty(resolved))
            {
                logger.LogDebug("[{Id}] Resolved single-segment version \"{CurrentVersion}\" to cloud version \"{MatchingVersion}\"",
                    id, currentVersion, resolved);
                return resolved;
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "[{Id}] Failed to resolve version \"{CurrentVersion}\" by prefix for PID {LensPid}",
                id, currentVersion, lensPid);
        }
        return currentVersion;
    }

    /// <summary>
    /// Keeps firmwareVersion when it is cloud compatible or when there is no setId. Otherwise setId
    /// replaces it.
    /// </summary>
    internal static string? ResolveCloudFirmwareVersion(string? firmwareVersion, string? setId, ILogger? logger, string deviceId = null)
    {
        if(VersionsHelper.IsCloudCompatibleVersion(firmwareVersion))
        {
            return firmwareVersion;
        }

        if (string.IsNullOrEmpty(setId))
        {
            return firmwareVersion;
        }

        logger?.LogInformation("Firmware version for device {DeviceId} is not compatible with cloud lookup, substituting SetId {SetId}.",deviceId, setId);
        return setId;
    }

    private bool OnlyOneAvailableVersionAndCurrentVersionIsNotEmpty(string? currentVersion,
        List<(string cloudVersion, FirmwareComponentsVersions components)> allCloudFirmwareData)
    {
        return allCloudFirmwareData.Count == 1 && !string.IsNullOrWhiteSpace(currentVersion);
    }

    /// <summary>
    /// Each matching component pair adds one point. A tie at the top score returns empty, and so
    /// does a best score of zero.
    /// </summary>
    private string FindBestMatchingFirmware(IEnumerable<(string cloudVersion, FirmwareComponentsVersions components)> allCloudFirmwareData,
        FirmwareComponentsVersions deviceComponents)
    {
        foreach (var (cloudVersion, cloudComponents) in allCloudFirmwareData)
        {
            versionToScore.TryAdd(cloudVersion, 0);

            // Cloudless compare

            // We check if the cloud and device matching properties have the same value
            CheckAndScore(cloudComponents.Base, cloudVersion, deviceComponents.Base);
            CheckAndScore(cloudComponents.Usb, cloudVersion, deviceComponents.Usb);
            CheckAndScore(cloudComponents.Bluetooth, cloudVersion, deviceComponents.Bluetooth);
            CheckAndScore(cloudComponents.Headset, cloudVersion, deviceComponents.Headset);

            // Same as above, but we check for "crossed" items
            CheckAndScore(cloudComponents.Base, cloudVersion, deviceComponents.Usb);
            CheckAndScore(cloudComponents.Bluetooth, cloudVersion, deviceComponents.Usb);

            // BC5 and BC05 versions are compared against the Bluetooth component
            CheckAndScore(cloudComponents.Bc5, cloudVersion, deviceComponents.Bluetooth);
            CheckAndScore(cloudComponents.Bc05, cloudVersion, deviceComponents.Bluetooth);

            // Headset language is compared against the USB component
            CheckAndScore(cloudComponents.HeadsetLanguage, cloudVersion, deviceComponents.Usb);

            logger.LogTrace("[{Id}] Comparing device components to cloud firmware \"{Cloudversion}\" with components {Cloudcomponents} scored {Value}",
                id, cloudVersion, cloudComponents, versionToScore[cloudVersion]);
        }

        // We have made all the obvious matches, now we'll go through to find the
        // partial matches.

        // First step is to find the maximum match, i.e. the highest number of matched components.
        var bestScore = versionToScore.Values.Aggregate((previousBest, current) => current > previousBest ? current : previousBest);

        if (bestScore == 0)
        {
            // The matching algorithm could not find a best version match
            return "";
        }

        // Since bestScore is the maximum, ">=" counts only ties. Scores {A:3, B:3, C:1} give "".
        if (versionToScore.Count(v => v.Value >= bestScore) > 1)
        {
            // Unable to decide on a single version.
            logger.LogDebug("[{Id}] Multiple versions match", id);
            return "";
        }

        return versionToScore.First(v => v.Value == bestScore).Key;
    }

    /// <summary>
    /// Score keeper for components.
    /// </summary>
    private void CheckAndScore(string? cloudComponent, string? cloudVersion, string? deviceComponent)
    {
        // A blank value on either side adds nothing, so a missing component neither helps nor
        // hurts.
        if (string.IsNullOrWhiteSpace(cloudComponent) || string.IsNullOrWhiteSpace(deviceComponent))
        {
            return;
        }

        try
        {
            // If either value fails to parse as hex, the comparison falls back to a
            // case-insensitive string compare.
            CompareComponentsAsNumeric(cloudComponent, cloudVersion, deviceComponent);
        }
        catch
        {
            // We couldn't parse as numeric values, we'll try as string
            CompareComponentsAsString(cloudComponent, cloudVersion, deviceComponent);
        }
    }

    private void CompareComponentsAsNumeric(string? cloudComponent, string? cloudVersion, string? deviceComponent)
    {
        // Remove any leading 0x, 0X if it's there
        cloudComponent = cloudComponent.Replace("0x", "").Replace("0X", "");

        var parsedComponentHexAsNumber = int.Parse(cloudComponent, NumberStyles.HexNumber);
        // A device value matches as hex or as decimal. A cloud "0x10" (16) matches device "10" as
        // hex and device "16" as decimal. A device value like "10.2" throws here.
        var parsedDeviceComponentHexAsNumber = int.Parse(deviceComponent, NumberStyles.HexNumber);
#pragma warning disable S3060 // Only performing "if something looks like a hex, then treat it like an int" match
        // Device components may be reported either as hex or as decimal.
        int? parsedDeviceComponentIntAsNumber = int.TryParse(deviceComponent, NumberStyles.Integer, CultureInfo.InvariantCulture, out var decimalValue) ? decimalValue : null;
#pragma warning restore S3060

        if (parsedComponentHexAsNumber == parsedDeviceComponentHexAsNumber ||
            parsedComponentHexAsNumber == parsedDeviceComponentIntAsNumber)
        {
            versionToScore[cloudVersion]++;
        }
    }

    private void CompareComponentsAsString(string? cloudComponent, string? cloudVersion, string? deviceComponent)
    {
        // Surrounding whitespace and letter case are ignored.
        if (cloudComponent.Trim().ToLower() == deviceComponent.Trim().ToLower())
        {
            versionToScore[cloudVersion]++;
        }
    }
}
