/*
 * Turns an "AAL Acoustic Incident Report" setting change from a device into an
 * AcousticIncidentOccurred bus event. OnSettingChanged checks the setting's name and compound,
 * parses six named integer fields and chooses a device path. It publishes only when every field
 * parsed and a path was found. The changed setting is returned unchanged on every path, including
 * after an exception, so this class only observes the change.
 */
using System.Globalization;
using LensControlService.DeviceLibraries;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Events;
using LensControlService.Devices.Device;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

internal sealed class AALAcousticIncidentReportSettingConfig : SettingConfigBase
{
	private readonly ILogger<AALAcousticIncidentReportSettingConfig> logger;
	private readonly ISubscription subscription;
	/// <summary>
	/// These names are matched exactly against BusListSettingsValueCompound.Name entries by
	/// ParseAcousticIncidentReportSetting.
	/// </summary>
	private readonly string gainThresholdName = "gain threshold";
	private readonly string gainDurationThresholdName = "duration threshold";
	private readonly string activeLimitersName = "activeLimiters";
	private readonly string incidentDurationName = "incident duration";
	private readonly string audioLevelBeforeLimitingName = "audio level before limiting";
	private readonly string audioLevelAfterLimitingName = "audio level after limiting";

	public AALAcousticIncidentReportSettingConfig(ILoggerFactory loggerFactory, string settingName, ISubscription subscription) : base(settingName)
	{
		logger = loggerFactory.CreateLogger<AALAcousticIncidentReportSettingConfig>();
		this.subscription = subscription;
	}

	public override Setting OnSettingChanged(Setting changedSetting, Device.IAttachedDevice device)
	{
		// Sanitized once so the debug lines and the error log in the catch use the same value.
		var sanitizedLensDeviceId = SanitizeLogValue(device.LensDeviceId);
		try
		{
			logger.LogDebug("[{LensDeviceId:l}] Acoustic Incident Report.", sanitizedLensDeviceId);

			// An empty or missing compound returns the setting at once, before any parsing or
			// publishing.
			if (changedSetting.ValueCompound == null || changedSetting.ValueCompound.Count == 0)
			{
				return changedSetting;
			}

			if (ShouldSkipProcessing(changedSetting))
			{
				return changedSetting;
			}

			var gainThresholdValue = 0;
			var durationThresholdValue = 0;
			var activeLimitersValue = 0;
			var incidentDurationValue = 0;
			var audioLevelBeforeValue = 0;
			var audioLevelAfterValue = 0;
			// The call id is taken from the device at processing time, not from the setting.
			var callIdValue = device.ActiveCallId;
			var success = ParseAcousticIncidentReportSetting(changedSetting.ValueCompound, out gainThresholdValue, out durationThresholdValue, out activeLimitersValue, out incidentDurationValue, out audioLevelBeforeValue, out audioLevelAfterValue);
			var devicePath = GetDevicePath(device);

			if (success && !string.IsNullOrEmpty(devicePath))
			{
				PublishAcousticIncidentReport(devicePath, gainThresholdValue, durationThresholdValue, activeLimitersValue, incidentDurationValue, audioLevelBeforeValue, audioLevelAfterValue, callIdValue);
			}

			// Logged even when parsing failed or no path was found. Fields after the first one
			// that failed read as 0.
			logger.LogDebug("[{LensDeviceId:l}] Acoustic Incident Report: gain threshold: {GainThresholdValue}, duration threshold: {DurationThresholdValue}, active limiters: {ActiveLimitersValue}, incident duration: {IncidentDurationValue}, audio level before limiting: {AudioLevelBeforeValue}, audio level after limiting: {AudioLevelAfterValue}, call ID: {CallIdValue}", sanitizedLensDeviceId, gainThresholdValue, durationThresholdValue, activeLimitersValue, incidentDurationValue, audioLevelBeforeValue, audioLevelAfterValue, callIdValue);
		}
		catch (Exception e)
		{
			// Any exception is logged and swallowed, and the caller still gets the setting back.
			logger.LogError(e, "[{LensDeviceId:l}] Failed during \"Acoustic Incident Report\" processing.", sanitizedLensDeviceId);
			return changedSetting;
		}

		return changedSetting;
	}

	/// <summary>
	/// Replaces line breaks in a value before formatted logging (ASVS V7.1.1 — avoid newlines in
	/// application logs from attacker-influenced input).
	/// </summary>
	private static string SanitizeLogValue(string? value) =>
		string.IsNullOrEmpty(value) ? "" : value.Replace('\r', ' ').Replace('\n', ' ');

	/// <summary>
	/// Skips any setting whose name is blank or not exactly "AAL Acoustic Incident Report"
	/// (case-sensitive), or whose compound is null or empty.
	/// </summary>
	private bool ShouldSkipProcessing(Setting changedSetting)
	{
		return string.IsNullOrWhiteSpace(changedSetting.Name) ||
				!changedSetting.Name.Equals("AAL Acoustic Incident Report") ||
				changedSetting.ValueCompound == null ||
				changedSetting.ValueCompound.Count == 0;
	}

	/// <summary>
	/// Reads the six fields in a fixed order and returns false at the first one that is missing or
	/// not an integer. Values parsed before the failure keep their numbers, the failing one is 0
	/// from int.TryParse, and the rest stay at 0.
	/// </summary>
	private bool ParseAcousticIncidentReportSetting(List<BusListSettingsValueCompound> valueCompound, out int gainThresholdValue, out int durationThresholdValue, out int activeLimitersValue, out int incidentDurationValue, out int audioLevelBeforeValue, out int audioLevelAfterValue)
	{
		gainThresholdValue = 0;
		durationThresholdValue = 0;
		activeLimitersValue = 0;
		incidentDurationValue = 0;
		audioLevelBeforeValue = 0;
		audioLevelAfterValue = 0;

		if (!GetValueCompoundIntValue(valueCompound, gainThresholdName, out gainThresholdValue))
		{
			return false;
		}

		if (!GetValueCompoundIntValue(valueCompound, gainDurationThresholdName, out durationThresholdValue))
		{
			return false;
		}

		if (!GetValueCompoundIntValue(valueCompound, activeLimitersName, out activeLimitersValue))
		{
			return false;
		}

		if (!GetValueCompoundIntValue(valueCompound, incidentDurationName, out incidentDurationValue))
		{
			return false;
		}

		if (!GetValueCompoundIntValue(valueCompound, audioLevelBeforeLimitingName, out audioLevelBeforeValue))
		{
			return false;
		}

		if (!GetValueCompoundIntValue(valueCompound, audioLevelAfterLimitingName, out audioLevelAfterValue))
		{
			return false;
		}

		return true;
	}

	private bool GetValueCompoundIntValue(List<BusListSettingsValueCompound> valueCompound, string keyName, out int outValue)
	{
		try
		{
			// Takes the first entry with the exact name. A missing entry or a null value gives a
			// null string, which TryParse rejects, leaving outValue at 0.
			var value = valueCompound.FirstOrDefault(value => value.Name == keyName);
			return int.TryParse(value?.Value?.ToString(), out outValue);
		}
		catch (Exception)
		{
			outValue = 0;
			return false;
		}
	}

	/// <summary>
	/// Prefers the primary connection bus id and falls back to the USB one. When neither is set it
	/// returns an empty string, which stops the publish.
	/// </summary>
	private string GetDevicePath(Device.IAttachedDevice device)
	{
		var path = "";
		if (!string.IsNullOrEmpty(device.Properties?.PrimaryConnectionBusDeviceId))
		{
			path = device.Properties.PrimaryConnectionBusDeviceId;
		}
		else if (!string.IsNullOrEmpty(device.Properties?.UsbConnectionBusDeviceId))
		{
			path = device.Properties.UsbConnectionBusDeviceId;
		}
		return path;
	}

	private void PublishAcousticIncidentReport(string devicePath, int gainThresholdValue, int durationThresholdValue, int activeLimitersValue, int incidentDurationValue, int audioLevelBeforeValue, int audioLevelAfterValue, string callIdValue)
	{
		// The gain threshold and both audio levels arrive as integers and are divided by 256 as
		// floats, so a raw 384 becomes 1.5; the durations and the limiter count pass through
		// unchanged. EventTime is the current UTC time in the en-US general date/time pattern, so
		// its text doesn't vary with the machine's culture.
		subscription.Publish(
			new AcousticIncidentOccurred
			{
				DevicePath = devicePath,
				DurationThreshold = durationThresholdValue,
				ActiveLimiters = activeLimitersValue,
				Duration = incidentDurationValue,
				GainThreshold = (float)gainThresholdValue / 256,
				PreLimiterSplEstimate = (float)audioLevelBeforeValue / 256,
				PostLimiterSplEstimate = (float)audioLevelAfterValue / 256,
				EventTime = DateTime.UtcNow.ToString("G", CultureInfo.GetCultureInfo("en-US")),
				CallId = callIdValue,
			}
		);
	}
}
