namespace LensControlService.Utilities.Networking;

/// <summary>
/// Asks the host's wireless adapter to scan for the Wi-Fi networks around it.
/// </summary>
public interface IWifiScanner
{
    /// <summary>
    /// Starts a scan; true when the adapter started it.
    /// </summary>
    bool ScanForAvailableWifi();
}
