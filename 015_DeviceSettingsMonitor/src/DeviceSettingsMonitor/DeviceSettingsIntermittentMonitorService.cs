/*
 * Polls device settings on a timer for each attached device whose metadata lists them, and
 * publishes an update event when a monitor judges the value changed. Device-attached,
 * device-detached and metadata events update shared concurrent dictionaries and then call
 * RescanMonitors. RescanMonitors starts a polling task for every supported device/setting pair not
 * already running and cancels any that are no longer wanted. Handlers and monitors are set up only
 * when the client is a room and monitoring is enabled. Each polling loop is stopped through its
 * own cancellation token source, keyed by "devicePath/settingName", and shutdown cancels them all.
 */
using System.Collections.Concurrent;

using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DeviceSettingsMonitor;

public sealed class DeviceSettingsIntermittentMonitorService : EventHandlingBackgroundService
{
	private const string ServiceName = nameof(DeviceSettingsIntermittentMonitorService);
	private readonly IDeviceOperations deviceOperations;
	private readonly ISettingMonitorProvider settingMonitorProvider;
	private readonly bool isRoom;
	/// <summary>
	/// Base polling interval in seconds, used when a monitor gives no frequency of its own or when
	/// forceFallbackInterval is set.
	/// </summary>
	private readonly long fallbackMonitoringFrequency;
	/// <summary>
	/// Lower bound in seconds on every computed polling delay.
	/// </summary>
	private readonly long minimumMonitoringDelay;
	private readonly bool monitoringEnabled;
	/// <summary>
	/// Overrides only the monitor's MonitorFrequencySeconds; a frequency read from the device
	/// through MonitorFrequencySetting still wins.
	/// </summary>
	private readonly bool forceFallbackInterval;

	public DeviceSettingsIntermittentMonitorService(
			ILogger<DeviceSettingsIntermittentMonitorService> logger,
			IBus eventBus,
			IClientContextProvider clientContextProvider,
			IDeviceOperations deviceOperations,
			IOptions<SettingsMonitoringOptions> settingsMonitoringOptions) :
		this(logger, eventBus, clientContextProvider, deviceOperations, settingsMonitoringOptions, new ReflectionSettingMonitorProvider())
	{
	}

	/// <summary>
	/// Keyed by DeviceId, while monitor ids and device calls use PrimaryConnectionBusDeviceId.
	/// </summary>
	private readonly ConcurrentDictionary<string, DeviceData> attachedDevices = new();
	/// <summary>
	/// Holding a key here means a loop for that monitor id is running; RescanMonitors and
	/// MonitorDeviceSetting rely on it to avoid starting duplicates.
	/// </summary>
	private readonly ConcurrentDictionary<string, CancellationTokenSource> settingsMonitorTokens = new();
	/// <summary>
	/// Kept after detach, so a re-attached device gets monitors again without new metadata.
	/// </summary>
	private readonly ConcurrentDictionary<string, DeviceSettingsMetadataRead> deviceSettingsMetadata = new();
	/// <summary>
	/// Used as a set of devices already subscribed to system events; the byte value is unused.
	/// </summary>
	private readonly ConcurrentDictionary<string, byte> deviceNotifications = new();
	/// <summary>
	/// A plain list, filled during initialization and then read by every rescan.
	/// </summary>
	private readonly List<SettingMonitorBase> registeredSettings = new();

	/// <summary> For unit tests. </summary>
	internal DeviceSettingsIntermittentMonitorService(
			ILogger<DeviceSettingsIntermittentMonitorService> logger,
			IBus eventBus,
			IClientContextProvider clientContextProvider,
			IDeviceOperations deviceOperations,
			IOptions<SettingsMonitoringOptions> settingsMonitoringOptions,
			ISettingMonitorProvider settingMonitorProvider) :
		base(logger, ServiceName, eventBus)
	{
		this.logger = logger;
		this.deviceOperations = deviceOperations;
		this.settingMonitorProvider = settingMonitorProvider;
		isRoom = clientContextProvider.IsRoom;

		fallbackMonitoringFrequency = settingsMonitoringOptions.Value.FallbackInterval;
		minimumMonitoringDelay = settingsMonitoringOptions.Value.MinimumInterval;
		monitoringEnabled = settingsMonitoringOptions.Value.Enabled;
		forceFallbackInterval = settingsMonitoringOptions.Value.ForceFallbackInterval;

		// Without these registrations the service never receives device events, so no monitor can
		// start.
		if (ShouldMonitor())
		{
			subscription
				.RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
				.RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
				.RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead);
		}
	}

	private bool ShouldMonitor() => isRoom && monitoringEnabled;

	protected override Task InitializeAsync(CancellationToken cancellationToken)
	{
		DetectAllMonitors();
		// This task only logs and waits until cancellation; the actual polling runs in tasks added
		// by MonitorDeviceSetting.
		tasksTracker.Add(Task.Run(async () =>
		{
			if (!ShouldMonitor())
			{
				logger.LogDebug("Not starting {ServiceName} in non-Room flavor", ServiceName);
				return;
			}

			logger.LogInformation("Starting {ServiceName}", ServiceName);
			await Task.Delay(Timeout.Infinite, cancellationToken);
		}, cancellationToken));
		return Task.CompletedTask;
	}

	protected override void Shutdown(CancellationToken ungracefulShutdownToken)
	{
		logger.LogInformation("Stopping {ServiceName} on shutdown", ServiceName);
		UnregisterAllMonitors();
	}

	private void DetectAllMonitors()
	{
		if (!ShouldMonitor())
		{
			return;
		}

		// Clearing first keeps a repeated initialization from registering each monitor twice.
		registeredSettings.Clear();
		foreach (SettingMonitorBase settingMonitor in settingMonitorProvider.CreateMonitors())
		{
			RegisterMonitor(settingMonitor);
		}
	}

	private void UnregisterAllMonitors()
	{
		foreach (CancellationTokenSource cancellationTokenSource in settingsMonitorTokens.Values)
		{
			cancellationTokenSource.Cancel();
		}

		settingsMonitorTokens.Clear();
		registeredSettings.Clear();
	}

	/// <summary>
	/// For example, path "bus/1" and setting "Zoom" give "bus/1/Zoom".
	/// </summary>
	private static string MonitorId(string devicePath, SettingMonitorBase settingMonitor) => $"{devicePath}/{settingMonitor.SettingName}";

	private bool DeviceSupportsSetting(string deviceId, string settingName)
	{
		// Until metadata arrives for a device, none of its settings count as supported, so no
		// monitor starts.
		if (!deviceSettingsMetadata.TryGetValue(deviceId, out DeviceSettingsMetadataRead? metadata))
		{
			return false;
		}

		// string.Equals with no comparer is ordinal, so names must match case exactly.
		return metadata.SettingsMetadata.Any(m => m.Name.Equals(settingName));
	}

	private void HandleDeviceAttached(DeviceAttached deviceAttached)
	{
		// A repeated attach replaces the stored data, but a loop that is already running keeps the
		// DeviceData it was started with.
		attachedDevices[deviceAttached.Properties.DeviceId] = deviceAttached.Properties;
		RescanMonitors();
	}

	private void HandleDeviceDetached(DeviceDetached deviceDetached)
	{
		attachedDevices.TryRemove(deviceDetached.Properties.DeviceId, out _);
		// Dropping the flag makes the next metadata event subscribe to system events again.
		deviceNotifications.TryRemove(deviceDetached.Properties.DeviceId, out _);
		RescanMonitors();
	}

	private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
	{
		deviceSettingsMetadata[metadata.DeviceId] = metadata;

		// SetupNotifications is async void, so this call returns at its first await and the rescan
		// runs alongside the subscription.
		SetupNotifications(metadata.DeviceId);
		RescanMonitors();

		if (!attachedDevices.ContainsKey(metadata.DeviceId))
		{
			logger.LogDebug("Processed intermittent-monitor metadata for detached device {DeviceId}; no intermittent monitors started", metadata.DeviceId);
		}
	}

	private async Task<long> GetMonitorDelay(DeviceData attachedDevice, SettingMonitorBase settingMonitor, CancellationToken cancellationToken)
	{
		// For example, with force off, no per-monitor frequency and a fallback of 30, the delay is
		// 30; with MinimumInterval 60 the clamp below raises it to 60.
		long monitorDelay = forceFallbackInterval ? fallbackMonitoringFrequency : (settingMonitor.MonitorFrequencySeconds ?? fallbackMonitoringFrequency);

		// The device value is read again every cycle, so changes on the device take effect on the
		// next wait.
		if (!string.IsNullOrWhiteSpace(settingMonitor.MonitorFrequencySetting))
		{
			try
			{
				Setting? frequencySetting = await deviceOperations.GetSettingAsync(attachedDevice.PrimaryConnectionBusDeviceId, settingMonitor.MonitorFrequencySetting, cancellationToken);
				// A missing setting or a null ValueInt keeps the value chosen above.
				monitorDelay = frequencySetting?.ValueInt ?? monitorDelay;
			}
			catch (InvalidOperationException)
			{
				// intentionally ignored
			}
		}

		return Math.Max(monitorDelay, minimumMonitoringDelay);
	}

	private async Task MonitorSettingAsync(DeviceData attachedDevice, SettingMonitorBase settingMonitor, CancellationToken cancellationToken)
	{
		int failCount = 0;
		Setting? oldSettingValue = null;

		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				Setting settingValue = await deviceOperations.GetSettingAsync(
					attachedDevice.PrimaryConnectionBusDeviceId,
					settingMonitor.SettingName,
					cancellationToken);

				// oldSettingValue changes only when an update is sent, so each read is compared
				// with the last published value.
				if (settingMonitor.ShouldSendUpdate(settingValue, oldSettingValue))
				{
					oldSettingValue = settingValue;
					subscription.Publish(settingMonitor.GetSettingUpdatedEvent(attachedDevice, settingValue));
				}

				failCount = 0; // reset retries after a success
			}
			catch (InvalidOperationException)
			{
				// Only InvalidOperationException is counted; any other exception, including
				// cancellation during the read, ends the task.
				failCount++;

				if (failCount >= 5)
				{
					logger.LogWarning("Settings monitor for setting {SettingName} unable to get a value from device {DevicePath} after 5 retries.Terminating monitor for this device", settingMonitor.SettingName, attachedDevice.PrimaryConnectionBusDeviceId);
					// Removing the token lets a later rescan start this monitor again.
					ForgetDeviceMonitor(MonitorId(attachedDevice.PrimaryConnectionBusDeviceId, settingMonitor));
					break;
				}
			}

			long monitorDelay = await GetMonitorDelay(attachedDevice, settingMonitor, cancellationToken);
			try
			{
				// Exponential backoff: with a delay of 30 and failCount 3, the wait is 30 × 8 =
				// 240 seconds.
				await Task.Delay(TimeSpan.FromSeconds(monitorDelay * Math.Pow(2, failCount)), cancellationToken); // extra wait time for retry
			}
			catch (TaskCanceledException)
			{
				// Cancellation from ForgetDeviceMonitor or shutdown ends the loop quietly.
				break;
			}
		}
	}

	private void RescanMonitors()
	{
		var candidateMonitorIds = new List<string>();

		foreach (string deviceId in attachedDevices.Keys)
		{
			List<SettingMonitorBase> supportedSettings = registeredSettings
				.Where(s => DeviceSupportsSetting(deviceId, s.SettingName))
				.ToList();

			if (supportedSettings.Count == 0)
			{
				logger.LogDebug("No intermittent monitors started for device {DeviceId}: no supporting metadata", deviceId);
				continue;
			}

			foreach (SettingMonitorBase settingMonitor in supportedSettings)
			{
				// The id comes back whether the loop was newly started or already running, so
				// running monitors count as wanted.
				string monitorId = MonitorDeviceSetting(attachedDevices[deviceId], settingMonitor);
				candidateMonitorIds.Add(monitorId);
			}
		}

		// Any running monitor whose device left or lost support is cancelled; Keys is a snapshot,
		// so removing entries during the loop is allowed.
		foreach (string monitorId in settingsMonitorTokens.Keys)
		{
			if (!candidateMonitorIds.Contains(monitorId))
			{
				ForgetDeviceMonitor(monitorId);
			}
		}
	}

	private void RegisterMonitor(SettingMonitorBase settingMonitor)
	{
		// Monitors that are null or have a blank name are skipped.
		if (settingMonitor is null || string.IsNullOrWhiteSpace(settingMonitor.SettingName))
		{
			return;
		}

		logger.LogInformation("Registering intermittent settings monitor for setting: {SettingName}", settingMonitor.SettingName);
		registeredSettings.Add(settingMonitor);
	}

	private void ForgetDeviceMonitor(string monitorId)
	{
		// TryRemove lets exactly one caller cancel and dispose a given source, even when a failing
		// loop and a rescan race.
		if (settingsMonitorTokens.TryRemove(monitorId, out CancellationTokenSource? cancellationTokenSource))
		{
			cancellationTokenSource.Cancel();
			cancellationTokenSource.Dispose();
		}
	}

	private async void SetupNotifications(string deviceId)
	{
		logger.LogInformation("Check subscribe system events for device {DeviceId}.", deviceId);
		if (deviceNotifications.ContainsKey(deviceId))
		{
			return;
		}

		try
		{
			if (DeviceSupportsSetting(deviceId, SystemEvent.SettingName))
			{
				logger.LogInformation("Subscribing to notifications for device {DeviceId}.", deviceId);
				// The indexer throws for a device that is not attached; the catch below logs the
				// error and adds no flag, so a later metadata event tries again.
				DeviceData device = attachedDevices[deviceId];
				var deviceSettingRequestData = new DeviceSettingRequestData
				{
					DeviceType = device.DeviceType,
					Path = device.PrimaryConnectionBusDeviceId,
					SettingName = SystemEvent.SettingName,
					SettingValueCompound = SystemEvent.Compoundsettings,
					SkipVerification = true
				};
				using var tokenSource = new CancellationTokenSource();
				await deviceOperations.SetSettingAsync(deviceSettingRequestData, tokenSource.Token);
				// The flag is set only after a successful write, so a failed subscription is
				// retried.
				_ = deviceNotifications.TryAdd(deviceId, 0);
			}
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Failed to subscribe to device system events");
		}
	}

	private string MonitorDeviceSetting(DeviceData device, SettingMonitorBase settingMonitor)
	{
		string monitorId = MonitorId(device.PrimaryConnectionBusDeviceId, settingMonitor);
		var cancellationTokenSource = new CancellationTokenSource();

		// A failed add means the monitor is already running, so the new source is discarded.
		if (!settingsMonitorTokens.TryAdd(monitorId, cancellationTokenSource))
		{
			cancellationTokenSource.Dispose();
			return monitorId;
		}

		tasksTracker.Add(MonitorSettingAsync(device, settingMonitor, cancellationTokenSource.Token));
		return monitorId;
	}
}
