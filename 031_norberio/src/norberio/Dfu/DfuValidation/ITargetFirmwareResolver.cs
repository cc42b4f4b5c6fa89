/*
 * Declares how a device's target firmware is resolved and compared with the current version. WUS
 * targets are registered per device with a version and a file path. Resolution can add warnings to
 * statuses.
 */
using LensControlService.Utilities;
using System.Collections.Concurrent;

namespace LensControlService.DfuValidation;

public interface ITargetFirmwareResolver
{
    void AddOrUpdateWusTarget(string deviceId, string version, string firmwareFilePath);

    Task<TargetFirmwareInfo> ResolveTargetFirmwareInfoAsync(
        DeviceData deviceData,
        List<DFUWarning> statuses,
        string currentFirmwareVersion,
        ConcurrentDictionary<string, PostponeUpdateData> postponeDataPairs,
        bool ld2ConnectedIot);

    ProcessedFirmwareVersionComparisonResult ProcessFirmwareVersionComparison(DeviceData deviceData,
        string currentFirmwareVersion,
        TargetFirmwareInfo targetFirmwareInfo);
}
