/*
 * Declares getters for host identity, OS, BIOS, baseboard, CPU and memory details, one value per
 * call, so callers can fetch only what they need.
 */
namespace LensControlService.SystemInformation
{
    public interface IInfoHelper
    {
        string GetInformationUUID();
        string GetOSArchitecture();
        string GetHardwareRevision();
        string GetHostManufacturer();
        /// <summary>
        /// Total memory is an integer, while installed and usable RAM come back as strings whose
        /// format is left to the implementer.
        /// </summary>
        int GetTotalMemoryMb();
        string GetInstalledRamGb();
        string GetUsableRamGb();
        string GetCPUType();
        int GetCPUCount();
        string GetCPUClass();
        double GetCPUSpeedGHz();
        string GetInstallationDate();
        string GetProductId();
        string GetEdition();
        string GetBiosSerialNumber();
        string GetSystemModel();
        string GetBaseBoardManufacturer();
        string GetBaseBoardProduct();
    }
}
