/*
 * Reports the SSIDs of visible Wi-Fi networks as the "WiFi Available SSID Info" setting. Device
 * types other than DisplaySync, and DisplaySync devices whose scan fails to start, read that
 * setting straight from the device. Otherwise a scan is started, a fixed one-second wait follows,
 * and the netsh runner output is split into lines. That output is parsed into one string that
 * fills both Value and ValueString.
 */
using System;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Settings;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles a setting that shows the ssids of available wifi networks
/// </summary>
/// <seealso cref="LensControlService.Devices.Settings.SettingConfigBase" />
internal sealed class WifiAvailableSSIDInfoSettingConfig : SettingConfigBase
{
    private readonly IWifiScanner wifiScanner;
    private readonly IServiceProvider serviceProvider;
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// The logger uses the WifiSettingConfig category, so its entries appear under that name rather
    /// than this class's.
    /// </summary>
    private readonly ILogger<WifiSettingConfig> logger;
    private readonly int awaitAfterScanInMiliseconds;
    /// <summary>
    /// Error output of this length or shorter, for example empty or "[]", is treated as no error.
    /// </summary>
    private const int bracketsLength = 2;

    public WifiAvailableSSIDInfoSettingConfig(ILoggerFactory loggerFactory, IServiceProvider serviceProvider, string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        // The scanner is resolved once at construction; GetRequiredService throws if IWifiScanner
        // is not registered.
        this.wifiScanner = serviceProvider.GetRequiredService<IWifiScanner>();
        this.serviceProvider = serviceProvider;
        this.deviceOperations = deviceOperations;
        this.logger = loggerFactory.CreateLogger<WifiSettingConfig>();
        this.awaitAfterScanInMiliseconds = 1000;
    }

    public override async Task<Setting> GetAsync(string deviceId, Device.IAttachedDevice device)
    {
        if (device.DeviceType != DeviceType.DisplaySync)
        {
            return await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "WiFi Available SSID Info");
        }

        bool isScanning = this.wifiScanner.ScanForAvailableWifi();
        if (!isScanning)
        {
            return await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "WiFi Available SSID Info");
        }

        // The wait is fixed at 1000 ms and takes no cancellation token, so each DisplaySync read
        // lasts at least one second.
        await Task.Delay(awaitAfterScanInMiliseconds);

        var availableWifis = await this.GetAvailableWifiCmdOutputAsync();

        var parsedSettingValue = WifiOutputParser.ParseNetshOutputToSettingValue(availableWifis.ToString().Split(Environment.NewLine));

        return new Setting
        {
            Name = "WiFi Available SSID Info",
            Value = parsedSettingValue,
            ValueString = parsedSettingValue
        };
    }

    private async Task<string> GetAvailableWifiCmdOutputAsync()
    {
        // The runner is resolved on each call. When none is registered, a new WifiNetshRunner is
        // built from the same provider.
        IWifiNetshRunner netshRunner = serviceProvider.GetService<IWifiNetshRunner>() ?? new WifiNetshRunner(serviceProvider);

        (string outputString, string errorString) = await netshRunner.ExecuteAsync();

        // Errors longer than two characters are logged with their text, then an exception whose
        // message omits that text is thrown to the caller of GetAsync.
        if (errorString.Length > bracketsLength)
        {
            this.logger.LogError("Error while getting available wifi {Errors}", errorString);
            throw new Exception($"Error while getting available wifi");
        }

        return outputString;
    }
}
