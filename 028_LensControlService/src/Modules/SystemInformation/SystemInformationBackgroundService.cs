/*
 * Gathers host system, battery, public IP and network interface data and publishes each as its own
 * event on the shared bus subscription. Startup work in InitializeAsync runs on a tracked
 * background task: it publishes system information, forces one battery-state event, asks for the
 * public IP only when the network is available, and then publishes interface data. After startup,
 * each InternetAvailable event republishes the public IP, and each SystemPowerStatusChanged
 * message republishes the battery state if it changed. Shutdown detaches the network handler, so
 * events raised after it no longer start new tasks. WindowsSystemInformation is one
 * ISystemInformation implementation that supplies the data.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using LensControlService.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SystemEventMonitor;

namespace LensControlService.SystemInformation;

public sealed class SystemInformationBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Last battery state that was published. It starts false, so a host already on AC power would
    /// never produce a first event without the forced publish at startup.
    /// </summary>
    private bool onBattery;
    private readonly IConfiguration configuration;
    private readonly ISystemInformation systemInformation;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly global::IDeviceIdResolver deviceIdResolver;
    private readonly INetworkChangeEvents networkChangeEvents;

    public SystemInformationBackgroundService(
        ILogger<SystemInformationBackgroundService> logger,
        IConfiguration configuration,
        IBus eventBus,
        ISystemInformation systemInformation,
        IGraphQlQuery graphQlQuery,
        IEnvironmentProvider environmentProvider,
        INetworkChangeEvents networkChangeEvents,
        global::IDeviceIdResolver deviceIdResolver
    )
        : base(logger, nameof(SystemInformationBackgroundService), eventBus)
    {
        this.configuration = configuration;
        this.systemInformation = systemInformation;
        this.graphQlQuery = graphQlQuery;
        this.environmentProvider = environmentProvider;
        this.deviceIdResolver = deviceIdResolver;
        this.networkChangeEvents = networkChangeEvents;

        // Every power status message goes through UpdateSystemBatteryState without force, so it
        // publishes only when the on-battery flag actually flips.
        subscription.RegisterBlocking<SystemPowerStatusChanged>(HandleSystemPowerStatusChanged);
    }

    /// <summary>
    /// Subscribes to network changes and starts the startup collection without awaiting it, so
    /// initialization returns at once while the tracked task keeps running.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Listen for network availability changes
        networkChangeEvents.InternetAvailable += NetworkAvailabilityChanged;

        // Adding the task to tasksTracker keeps the collection work visible to the base class
        // instead of leaving it as an untracked fire-and-forget call.
        tasksTracker.Add(Task.Run(async () =>
        {
            // Get DeviceId
            var deviceId = deviceIdResolver.DeviceId;

            logger.LogInformation("Application DeviceId: {DeviceId}", deviceId);

            // We should now have deviceId from DeviceIdResolver's persisted value
            CollectAndPublishSystemInformation();

            // Always publish battery state on startup (not just when transitioning to/from battery)
            UpdateSystemBatteryState(force: true);

            // Only collect network info if we have connectivity
            if (networkChangeEvents.IsNetworkAvailable())
            {
                var subscription = this.subscription;
                // GetPublicIpAsync does not throw and returns an empty string on failure, so a
                // PublicIpAddressCollected event may carry an empty PublicIp.
                var publicIp = new PublicIpAddressCollected { PublicIp = await GetPublicIpAsync() };
                subscription.Publish(publicIp);
            }

            // Network info can be collected without connectivity
            var interfaces = systemInformation.GetNetworkInterfaceData();

            // Select is lazy, so each interface is mapped into NetworkInterfaceData when the
            // published Interfaces sequence is enumerated, not at this point.
            subscription.Publish(
                new NetworkInformationCollected
                {
                    Interfaces = interfaces.Select(i => new NetworkInterfaceData
                    {
                        ConnectionMode = i.ConnectionMode,
                        ConnectionSpeed = i.ConnectionSpeed,
                        ConnectionType = i.ConnectionType,
                        DnsPrimaryAddress = i.DnsPrimaryAddress,
                        DnsAlternativeAddress = i.DnsAlternativeAddress,
                        DnsDomain = i.DnsDomain,
                        Ipv4AddressSource = i.Ipv4AddressSource,
                        Ipv4Address = i.Ipv4Address,
                        Ipv4Gateway = i.Ipv4Gateway,
                        Ipv4Subnet = i.Ipv4Subnet,
                        Ipv4Vlan = i.Ipv4Vlan,
                        Ipv6AddressSource = i.Ipv6AddressSource,
                        Ipv6GlobalAddress = i.Ipv6GlobalAddress,
                        Ipv6LinkLocalAddress = i.Ipv6LinkLocalAddress,
                        Ipv6ULA = i.Ipv6ULA,
                        Status802 = i.Status802,
                        EapMethod = i.EapMethod,
                        NtpServer = i.NtpServer,
                    }),
                }
            );
        }));

        // Gives the async method an await while the real work continues on the task started above.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Queries the cloud GraphQL endpoint for this host's public address and returns it as text.
    /// Any exception is logged and yields an empty string, and so does a null or blank answer.
    /// </summary>
    private async Task<string> GetPublicIpAsync()
    {
        try
        {
            using var cancellationTokenSource = new CancellationTokenSource();
            // The 30-second limit applies only to this query; the token is not linked to any
            // shutdown token.
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(30));
            var myIp = await graphQlQuery.GetMyPublicIpAsync(cancellationTokenSource.Token);
            // Each null-conditional step turns a missing response, GetMyIp or Ip into null, which
            // the whitespace check below maps to the empty-string result.
            var ip = myIp?.GetMyIp?.Ip?.ToString();
            if (!string.IsNullOrWhiteSpace(ip))
            {
                logger.LogInformation("Public IP {PublicIp} address collected", ip);
                return ip;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Could not retrieve public IP address");
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the real value outside the Development environment. In Development it returns the
    /// configured value for key if one exists, e.g. with SimulatedHostDevice:SystemModel set to
    /// "X", SystemModel becomes "X". This lets a developer machine report itself as different
    /// hardware.
    /// </summary>
    private string GetRealOrSimulated(string real, string key)
    {
        if (environmentProvider.Application != Environments.Development)
            return real;

        var simulated = configuration[key];
        // Only a missing key falls back to the real value; a key configured as an empty string is
        // not null and still replaces it.
        if (simulated == null)
            return real;

        logger.LogDebug(
            "Simulating different host device by replacing \"{Real}\" with \"{Simulated}\"",
            real,
            simulated
        );

        return simulated;
    }

    /// <summary>
    /// Reads the full snapshot from ISystemInformation and publishes a copy in which only
    /// SystemModel, BaseBoardManufacturer and BaseBoardProduct may be replaced by simulated values.
    /// </summary>
    private void CollectAndPublishSystemInformation()
    {
        var resolvedDeviceId = deviceIdResolver.DeviceId;
        logger.LogInformation("Application DeviceId: {DeviceId}", resolvedDeviceId);

        var data = systemInformation.GetSystemInformation();

        // The with-expression builds a copy of data with the three overrides applied; every other
        // field keeps the value read from the host.
        subscription.Publish(
            new SystemInformationCollected
            {
                SystemInformation = data with
                {
                    SystemModel = GetRealOrSimulated(
                        data.SystemModel,
                        "SimulatedHostDevice:SystemModel"
                    ),
                    BaseBoardManufacturer = GetRealOrSimulated(
                        data.BaseBoardManufacturer,
                        "SimulatedHostDevice:BaseBoardManufacturer"
                    ),
                    BaseBoardProduct = GetRealOrSimulated(
                        data.BaseBoardProduct,
                        "SimulatedHostDevice:BaseBoardProduct"
                    ),
                },
            }
        );
    }

    /// <summary>
    /// Runs on every InternetAvailable event and republishes the public IP on a tracked background
    /// task, so the event raiser is not held up by the 30-second query.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender, EventArgs e)
    {
        tasksTracker.Add(
            Task.Run(async () =>
            {
                var subscription = this.subscription;
                var publicIp = new PublicIpAddressCollected { PublicIp = await GetPublicIpAsync() };
                subscription.Publish(publicIp);
            })
        );
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Detaching here stops later network events from queuing new public-IP tasks.
        networkChangeEvents.InternetAvailable -= NetworkAvailabilityChanged;
    }

    private void HandleSystemPowerStatusChanged(
        SystemPowerStatusChanged powerStatusChanged
    )
    {
        UpdateSystemBatteryState();
    }

    /// <summary>
    /// Reads the current on-battery flag and publishes SystemBatteryStateChanged when force is set
    /// or the flag differs from the last published one, storing the new value first.
    /// </summary>
    private void UpdateSystemBatteryState(bool force = false)
    {
        // If GetOnBattery throws NotImplementedException, the exception is swallowed, so no
        // battery event is ever published and the stored flag stays unchanged.
        try
        {
            var onBattery = systemInformation.GetOnBattery();
            if (force || this.onBattery != onBattery)
            {
                this.onBattery = onBattery;
                subscription.Publish(
                    new SystemBatteryStateChanged
                    {
                        OnBattery = this.onBattery,
                    }
                );
            }
        }
        catch (NotImplementedException)
        {
            // Do nothing
        }
    }
}
