/*
 * Builds silent update managers. The constructor captures the logger factory, DFU options,
 * firmware version getter and blocking state once, and each Create call pairs these with a device
 * provider and subscription that the caller supplies.
 */
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution;

public sealed class SilentUpdateManagerFactory : ISilentUpdateManagerFactory
{
    public SilentUpdateManagerFactory(
        ILoggerFactory loggerFactory,
        IOptions<DfuOptions> dfuOptions,
        IFirmwareVersionGetter firmwareVersionGetter,
        IDeviceBlockingState blockingState)
    {
        this.loggerFactory = loggerFactory;
        this.dfuOptions = dfuOptions;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.blockingState = blockingState;
    }

    /// <summary>
    /// Returns a new SilentUpdateManager on every call, each with its own logger. Nothing is
    /// cached, so two calls with the same provider produce separate managers.
    /// </summary>
    public ISilentUpdateManager Create(IDfuDeviceProvider deviceProvider, ISubscription subscription)
    {
        return new SilentUpdateManager(loggerFactory.CreateLogger<SilentUpdateManager>(), dfuOptions, firmwareVersionGetter, deviceProvider, subscription, blockingState);
    }

    private ILoggerFactory loggerFactory;
    private IOptions<DfuOptions> dfuOptions;
    private IFirmwareVersionGetter firmwareVersionGetter;
    private IDeviceBlockingState blockingState;
}
