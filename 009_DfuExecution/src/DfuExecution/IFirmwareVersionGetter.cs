/*
 * Version lookup contract: lists available firmware with the current version, fetches stepped info
 * for a version and target, and finds a newer stepped version.
 */
using LensControlService.Utilities;

namespace LensControlService.DfuExecution;

public interface IFirmwareVersionGetter
{
    Task<(List<FirmwareInfo> availableFirmwareVersions, string currentVersion)> GetAvailableFirmwareVersions(string lensProductId);
    Task<SteppedFirmwareInfo> GetFirmwareInfoByVersion(string lensProductId, string firmwareVersion, string targetVersion, bool isDirectVersionLookup = false);
    Task<SteppedFirmwareInfo> TryGetNewerSteppedFirmwareVersion(string lensProductId, string currentFirmwareVersion);
}
