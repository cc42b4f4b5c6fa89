/*
 * Picks the firmware a device should be updated to during DFU validation, then classifies that
 * target against the device's current version. ResolveTargetFirmwareInfoAsync looks at the
 * device's postpone data. If that entry has a UseLatest value, the policy branch is used.
 * Otherwise the cloud answer is fetched, and a newer WUS target stored earlier through
 * AddOrUpdateWusTarget can replace it. WUS targets are held only in an in-memory concurrent
 * dictionary keyed by device id, so a target must be pushed before resolution to take effect and
 * is gone after a restart. ProcessFirmwareVersionComparison takes the resolved TargetFirmwareInfo
 * and labels its immediate version as Empty, Error, Lower, Equal or Higher.
 */
using LensControlService.DfuExecution;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace LensControlService.DfuValidation;

/// <summary>
/// Tracks USB DFU targets delivered via WUS push (in-memory only).
/// Resolves the current target firmware version for a device during validation.
/// </summary>
public sealed class TargetFirmwareResolver : ITargetFirmwareResolver
{
    /// <summary>
    /// Queried for a newer stepped firmware only when none of the device-specific providers in
    /// GetFirmwareProviders matches.
    /// </summary>
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    /// <summary>
    /// Read once in the constructor. When true, stored WUS targets are ignored, and a missing cloud
    /// answer is labelled FallbackCloudDisabled instead of FallbackGetCloudError.
    /// </summary>
    private readonly bool cloudConnectivityDisabled;
    /// <summary>
    /// Written by AddOrUpdateWusTarget and read in TryCompareWithWusTargetFirmwareInfo; a later
    /// push for the same device id replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, WusFirmwareTargetInfo> deviceIdWusFirmwareTargets = new();
    private readonly ILogger<TargetFirmwareResolver> logger;

    public TargetFirmwareResolver(
        IFirmwareVersionGetter firmwareVersionGetter,
        IOptions<LensOptions> lensOptions,
        ILogger<TargetFirmwareResolver> logger)
    {
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.cloudConnectivityDisabled = lensOptions.Value.DisableCloudConnectivity;
        this.logger = logger;
    }

    /// <summary>
    /// Stores or updates the WUS-pushed <see cref="WusFirmwareTargetInfo"/> for a device.
    /// </summary>
    public void AddOrUpdateWusTarget(string deviceId, string version, string firmwareFilePath)
    {
        // The indexer overwrites unconditionally, so the last push wins even if it carries an
        // older version than the entry it replaces.
        deviceIdWusFirmwareTargets[deviceId] = new WusFirmwareTargetInfo(version, firmwareFilePath);
    }

    /// <summary>
    /// Resolves the target firmware info for a device during validation.
    /// </summary>
    public async Task<TargetFirmwareInfo> ResolveTargetFirmwareInfoAsync(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        string currentFirmwareVersion,
        ConcurrentDictionary<string, PostponeUpdateData> postponeDataPairs,
        bool ld2ConnectedIot)
    {
        // The policy branch needs an entry that is non-null and has UseLatest set to true or
        // false; an entry whose UseLatest is null falls back to the regular cloud/WUS path.
        if (!postponeDataPairs.TryGetValue(deviceData.DeviceId, out PostponeUpdateData? postponeData) ||
            postponeData is null ||
            !postponeData.UseLatest.HasValue)
        {
            return await ResolveRegularTargetFirmwareInfoAsync(deviceData, currentFirmwareVersion);
        }

        // The policy branch mutates the caller's statuses list and can throw, and that exception
        // is not caught here.
        return await ResolvePolicyTargetFirmwareInfoAsync(deviceData, statuses, postponeData, ld2ConnectedIot);
    }

    /// <summary>
    /// Processes and compares a resolved target firmware version against the current device version.
    /// </summary>
    public ProcessedFirmwareVersionComparisonResult ProcessFirmwareVersionComparison(
        DeviceData deviceData,
        string currentFirmwareVersion,
        TargetFirmwareInfo targetFirmwareInfo)
    {
        // Only the immediate target is compared, not the final stepped version, so a stepped
        // upgrade is judged by its next step.
        string firmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(targetFirmwareInfo.ImmediateTargetVersion);
        // A blank target, such as the "" the regular path produces when the cloud returned nothing
        // and WUS did not apply, yields Empty without logging.
        if (string.IsNullOrWhiteSpace(firmwareVersion))
        {
            return new ProcessedFirmwareVersionComparisonResult(
                targetFirmwareInfo.Source,
                VersionComparisonResult.Empty,
                firmwareVersion);
        }

        if (!VersionsHelper.IsValidVersionFormat(firmwareVersion))
        {
            logger.LogError(
                "[{DeviceId}] Target version has invalid format: {Version}",
                deviceData.DeviceId,
                firmwareVersion);
            return new ProcessedFirmwareVersionComparisonResult(
                targetFirmwareInfo.Source,
                VersionComparisonResult.Error,
                firmwareVersion);
        }

        // Only the target's format was checked, not currentFirmwareVersion, so any exception from
        // Compare is caught and reported as Error.
        try
        {
            int comparisonResult = VersionsHelper.Compare(firmwareVersion, currentFirmwareVersion);
            // A negative result is reported as Lower, zero as Equal, and any positive value as
            // Higher.
            if (comparisonResult < 0)
            {
                return new ProcessedFirmwareVersionComparisonResult(
                    targetFirmwareInfo.Source,
                    VersionComparisonResult.Lower,
                    firmwareVersion);
            }

            if (comparisonResult == 0)
            {
                return new ProcessedFirmwareVersionComparisonResult(
                    targetFirmwareInfo.Source,
                    VersionComparisonResult.Equal,
                    firmwareVersion);
            }

            return new ProcessedFirmwareVersionComparisonResult(
                targetFirmwareInfo.Source,
                VersionComparisonResult.Higher,
                firmwareVersion);
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}",
                deviceData.DeviceId,
                deviceData.FirmwareVersion,
                firmwareVersion);
            return new ProcessedFirmwareVersionComparisonResult(
                targetFirmwareInfo.Source,
                VersionComparisonResult.Error,
                firmwareVersion);
        }
    }

    private async Task<TargetFirmwareInfo> ResolveRegularTargetFirmwareInfoAsync(
        DeviceData deviceData,
        string currentFirmwareVersion)
    {
        // Cloud failures come back as null, so this path does not throw while fetching.
        SteppedFirmwareInfo? cloudFirmwareInfo = await TryGetCloudFirmwareInfoAsync(deviceData);

        // cloudReported keeps the raw cloud version, or "" when there is none; it becomes
        // ImmediateTargetVersion and the baseline for the WUS check. The current-version fallback
        // below only seeds finalCloudVersion.
        string cloudReported = cloudFirmwareInfo?.Version ?? "";
        string immediateCloudVersion = string.IsNullOrEmpty(cloudFirmwareInfo?.Version)
            ? currentFirmwareVersion
            : cloudFirmwareInfo!.Version;

        // The final version defaults to the immediate one, and the last stepped entry overrides
        // it. For example, a stepped list of 1.1, 1.2, 2.0 gives a final of 2.0. With no cloud
        // info, final equals the current version while immediate is "".
        string finalCloudVersion = immediateCloudVersion;
        if (cloudFirmwareInfo?.SteppedVersionList is not null &&
            cloudFirmwareInfo.SteppedVersionList.Any())
        {
            List<string> list = cloudFirmwareInfo.SteppedVersionList;
            finalCloudVersion = list[^1];
        }

        // A stored WUS target wins only when it is strictly newer than cloudReported. The cloud
        // release notes and stepped list are then dropped.
        if (TryCompareWithWusTargetFirmwareInfo(deviceData, cloudReported, out TargetFirmwareInfo? wusTargetFirmwareInfo))
        {
            return wusTargetFirmwareInfo!;
        }

        // A null cloud answer is labelled by the connectivity setting, and any other answer is
        // labelled Cloud. UseLatest stays null on this non-policy result.
        return new TargetFirmwareInfo(
            cloudFirmwareInfo == null
                ? cloudConnectivityDisabled
                    ? TargetFirmwareSource.FallbackCloudDisabled
                    : TargetFirmwareSource.FallbackGetCloudError
                : TargetFirmwareSource.Cloud,
            cloudReported,
            finalCloudVersion ?? "",
            cloudFirmwareInfo?.ReleaseNotes ?? "",
            cloudFirmwareInfo?.Url ?? "",
            cloudFirmwareInfo?.SteppedVersionList ?? [],
            null);
    }

    private async Task<TargetFirmwareInfo> ResolvePolicyTargetFirmwareInfoAsync(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        PostponeUpdateData postponeData,
        bool ld2ConnectedIot)
    {
        // With zero postpones allowed, the NoPolicyForCurrentProductVersion warning is removed
        // from the caller's list.
        if (postponeData.AllowedNumberOfPostpones == 0)
        {
            statuses.Remove(DFUWarning.NoPolicyForCurrentProductVersion);
        }

        // List.Add does not check for duplicates, so resolving twice with the same list adds this
        // warning twice. Both list edits happen before the check below, so they remain even when
        // it throws.
        statuses.Add(DFUWarning.UserInPolicyExperience);

        // Thrown as a plain Exception that propagates out of ResolveTargetFirmwareInfoAsync.
        if (!ld2ConnectedIot)
        {
            throw new Exception("Lens Desktop not registered, cannot fetch policy versions");
        }

        logger.LogDebug("[{DeviceId}] Policies exists", deviceData.DeviceId);

        string? policyTargetFirmwareVersion;
        string? policyReleaseNoteUrl;
        string? policyArchiveUrl;
        // When UseLatest is true, the newest firmware comes from the providers or the cloud, with
        // no try/catch around the call. When it is false, the pinned version and URLs stored in
        // the postpone data are used as they are.
        if (postponeData.UseLatest.HasValue && postponeData.UseLatest.Value)
        {
            SteppedFirmwareInfo? lastAvailable = await GetFirmwareInfoAsync(deviceData);
            policyTargetFirmwareVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(lastAvailable?.Version);
            policyReleaseNoteUrl = lastAvailable?.ReleaseNotes;
            policyArchiveUrl = lastAvailable?.Url;
        }
        else
        {
            policyTargetFirmwareVersion = postponeData.Version;
            policyReleaseNoteUrl = postponeData.ReleaseNotesUrl;
            policyArchiveUrl = postponeData.ArchiveUrl;
        }

        // Immediate and final are the same and the stepped list is empty, so a policy target is a
        // single jump.
        return new TargetFirmwareInfo(
            TargetFirmwareSource.Policy,
            policyTargetFirmwareVersion ?? "",
            policyTargetFirmwareVersion ?? "",
            policyReleaseNoteUrl ?? "",
            policyArchiveUrl ?? "",
            [],
            postponeData.UseLatest);
    }

    /// <summary>
    /// Every exception is logged and turned into null, which the regular path treats as the cloud
    /// being unreachable.
    /// </summary>
    private async Task<SteppedFirmwareInfo?> TryGetCloudFirmwareInfoAsync(DeviceData deviceData)
    {
        try
        {
            return await GetFirmwareInfoAsync(deviceData);
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "[{DeviceId}] Error getting cloud firmware, will check WUS as fallback",
                deviceData.DeviceId);
            return null;
        }
    }

    private bool TryCompareWithWusTargetFirmwareInfo(
        DeviceData deviceData,
        string cloudFirmwareVersion,
        out TargetFirmwareInfo? targetFirmwareInfo)
    {
        // With cloud connectivity disabled, stored WUS targets are never used.
        if (cloudConnectivityDisabled)
        {
            targetFirmwareInfo = null;
            return false;
        }

        // A missing entry or a blank WUS version leaves the cloud result in place.
        if (!deviceIdWusFirmwareTargets.TryGetValue(deviceData.DeviceId, out WusFirmwareTargetInfo? wusTarget) ||
            string.IsNullOrWhiteSpace(wusTarget?.Version))
        {
            targetFirmwareInfo = null;
            return false;
        }

        string wusTargetVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(wusTarget.Version);
        string cloudVersion = VersionsHelper.TrimPrecedingLetterVFromVersionString(cloudFirmwareVersion);
        // The WUS version is not format-checked and Compare is not wrapped here, so a throw
        // propagates to the caller. An equal or older WUS version keeps the cloud result and its
        // stepped list.
        if (VersionsHelper.Compare(wusTargetVersion, cloudVersion) > 0)
        {
            logger.LogInformation(
                "[{DeviceId}] WUS firmware {WusVersion} is newer than cloud {CloudVersion}, using WUS",
                deviceData.DeviceId,
                wusTargetVersion,
                cloudVersion);
            // ArchiveUrl carries the pushed local file path instead of a download URL, and release
            // notes are left empty.
            targetFirmwareInfo = new TargetFirmwareInfo(
                TargetFirmwareSource.Wus,
                wusTargetVersion,
                wusTargetVersion,
                "",
                wusTarget.FirmwareFilePath,
                [],
                null);
            return true;
        }

        logger.LogDebug(
            "[{DeviceId}] Using cloud firmware {CloudVersion} (WUS {WusVersion}); cloud preferred for stepped versions",
            deviceData.DeviceId,
            cloudVersion,
            wusTargetVersion);

        targetFirmwareInfo = null;
        return false;
    }

    private async Task<SteppedFirmwareInfo?> GetFirmwareInfoAsync(DeviceData deviceData)
    {
        // The provider list is rebuilt on every call, and its order matters because the first
        // matching condition wins.
        IEnumerable<(Func<DeviceData, bool> Condition, Func<SteppedFirmwareInfo, SteppedFirmwareInfo?> Provider)> firmwareProviders = GetFirmwareProviders();

        SteppedFirmwareInfo? firmwareInfo = ApplyFirmwareProvider(deviceData, firmwareProviders);

        // If no provider matched, or the matching one returned null, the getter is asked using the
        // product id and deviceData.FirmwareVersion, not the currentFirmwareVersion passed to the
        // public methods.
        if (firmwareInfo is null)
        {
            firmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(deviceData.LensProductId,
                deviceData.FirmwareVersion);
        }

        return firmwareInfo;
    }

    private static IEnumerable<(Func<DeviceData, bool> Condition, Func<SteppedFirmwareInfo, SteppedFirmwareInfo?>
        Provider)> GetFirmwareProviders()
    {
        // Each pair couples a predicate on the device with a function that fills in a fresh
        // SteppedFirmwareInfo.
        return new List<(Func<DeviceData, bool>, Func<SteppedFirmwareInfo, SteppedFirmwareInfo?>)>
        {
            (HP960Firmware821Provider.IsHp960CameraWithFirmware821,
                HP960Firmware821Provider.GetFirmwareInfoForHp960CameraWithFirmware821),

            (HP420Firmware2011Provider.IsHp420CameraWithFirmware2011,
                HP420Firmware2011Provider.GetFirmwareInfoForHp420CameraWithFirmware2011),

            (HP620Firmware821Provider.IsHp620CameraWithFirmware821,
                HP620Firmware821Provider.GetFirmwareInfoForHp620CameraWithFirmware821)
        };
    }

    private static SteppedFirmwareInfo? ApplyFirmwareProvider(DeviceData deviceData,
        IEnumerable<(Func<DeviceData, bool> Condition, Func<SteppedFirmwareInfo, SteppedFirmwareInfo?> Provider)>
            firmwareProviders)
    {
        foreach ((Func<DeviceData, bool> Condition, Func<SteppedFirmwareInfo, SteppedFirmwareInfo?> Provider) provider
                 in firmwareProviders)
        {
            if (provider.Condition(deviceData))
            {
                // The first matching condition ends the search, even if its provider returns null,
                // so later providers are never tried.
                return provider.Provider(new SteppedFirmwareInfo());
            }
        }

        // Null means no device-specific override applies.
        return null;
    }
}
