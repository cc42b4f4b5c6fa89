/*
 * Turns settings read from devices, applications and MTR hosts into Zoo entity update messages
 * under the Valnenex namespace and sends them through LensMessageSender. For device settings,
 * compound settings are first flattened into plain settings. Schema objects are then filled by
 * reflection: each property's SettingName attribute picks the setting it reads. Raw values and
 * option lists pass through a translation table loaded from DeviceSetting.json in the constructor;
 * that table is the only mutable state the methods share. The includeNullValues flag chooses
 * between leaving unmatched properties out and filling them with unreadable, immutable null
 * placeholders, and most builders return null when nothing was set so that empty parts drop out of
 * the message.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace LensControlService.LensMessaging.DeviceSettings;

internal sealed class DeviceSettingsProcessor
{
	/// <summary>
	/// Constraint option lists sent with outgoing properties as strings; the postpone list serves
	/// both the application AllowUpdatePostponeTimes and the device
	/// AllowFirmwareUpdatePostponeTimes properties.
	/// </summary>
	public static readonly string[] AllowFirmwareUpdatePostponeTimesConstraintsOptions = ["-1", "3", "0"];
	public static readonly string[] ReportBoolTypeEventsConstraintsOptions = ["true", "false"];
	/// <summary>
	/// Built once during static initialisation: 24 hourly strings from "00:00:00" to "23:00:00",
	/// used as options for the update StartTime and EndTime.
	/// </summary>
	public static readonly string[] StartEndTimeConstraintOptions = GetStartEndTimeConstraints();
	public static readonly string[] CheckIntervalConstraintsOptions = ["300", "604800"];

	/// <summary>
	/// Maps each schema type to the setting names it can carry, gathered from SettingName
	/// attributes by SupportedSchemaSettings. SchemaHasSettings uses it to decide whether a schema
	/// is worth building; Valnenex is not a key because SchemaHasSettings handles it separately,
	/// and AudioSchema is present even though its builder is separate.
	/// </summary>
	public static readonly Dictionary<Type, IEnumerable<string>> AvailableSettings = new()
	{
		{ typeof(GeneralSchema), SupportedSchemaSettings<GeneralSchema>() },
		{ typeof(VideoSchema), SupportedSchemaSettings<VideoSchema>() },
		{ typeof(AudioSchema), SupportedSchemaSettings<AudioSchema>() },
		{ typeof(CustomSchema), SupportedSchemaSettings<CustomSchema>() },
		{ typeof(CallControlSchema), SupportedSchemaSettings<CallControlSchema>() },
		{ typeof(WirelessSchema), SupportedSchemaSettings<WirelessSchema>() },
		{ typeof(ValnenexPerimeter), SupportedSchemaSettings<ValnenexPerimeter>() },
		{ typeof(PresenterTracking), SupportedSchemaSettings<PresenterTracking>() },
		{ typeof(ManagementSchema), SupportedSchemaSettings<ManagementSchema>() },
		{ typeof(DisplaySchema), SupportedSchemaSettings<DisplaySchema>() }
	};

	private readonly ILogger<DeviceSettingsProcessor> logger;
	private readonly LensMessageSender lensMessageSender;
	private readonly IKeyValueDatabase keyDatabase;
	private readonly ITelemetryConfigurationService telemetryConfigurationService;
	private readonly ISystemDatabase systemDatabase;
	private readonly Context context;
	private readonly bool isRoom;

	/// <summary>
	/// Shared placeholder for includeNullValues output: the value is null and the property is
	/// marked neither mutable nor readable. The same instance goes into every schema that receives
	/// it, so it must not be changed after construction.
	/// </summary>
	private static readonly BaseStringProperty stringNullValue = new BaseStringProperty()
	{
		Data = new PropertyData<string>()
		{
			Value = null,
			Mutable = false,
			Readable = false
		}
	};

	/// <summary>
	/// Bool counterpart of stringNullValue, shared in the same way across all schemas that need a
	/// null bool.
	/// </summary>
	private static readonly BaseBoolProperty boolNullValue = new BaseBoolProperty()
	{
		Data = new PropertyData<bool?>()
		{
			Value = null,
			Mutable = false,
			Readable = false
		}
	};

	/// <summary>
	/// Values reported for the EarCupMode trait; EarCushionTypeSettingName is the device setting
	/// GetDeviceProperties reads to derive them.
	/// </summary>
	internal const string EarCupModeOnEar = "onEar";
	internal const string EarCupModeOverEar = "overEar";
	internal const string EarCushionTypeSettingName = "Ear Cushion Type";

	internal static readonly string[] EarCupModeConstraintOptions = new[] { EarCupModeOnEar, EarCupModeOverEar };

	/// <summary>
	/// Translation table loaded from DeviceSetting.json: setting name, then key, then device value.
	/// GetValueBasedOnType and GetOptionsFromMetaData look a device value up by its value, ignoring
	/// case, and report the key instead. Settings that have no entry here are lowercased rather
	/// than translated.
	/// </summary>
	private ConcurrentDictionary<string, ConcurrentDictionary<string, string>>? DeviceSettingsList { get; set; }

	/// <summary>
	/// Reads and parses the translation file synchronously, so a missing or malformed file throws
	/// out of the constructor. fileSystem is used only here and is not kept.
	/// </summary>
	internal DeviceSettingsProcessor(
			ILogger<DeviceSettingsProcessor> logger,
			LensMessageSender lensMessageSender,
			IKeyValueDatabase keyDatabase,
			IFileSystem fileSystem,
			ITelemetryConfigurationService telemetryConfigurationService,
			IClientContextProvider clientContextProvider,
			ISystemDatabase systemDatabase)
	{
		this.logger = logger;
		this.lensMessageSender = lensMessageSender;
		this.keyDatabase = keyDatabase;
		this.telemetryConfigurationService = telemetryConfigurationService;
		this.systemDatabase = systemDatabase;

		// Resolved against the application base directory, not the working directory.
		var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataModel", "DeviceSetting.json");
		var content = fileSystem.ReadAllText(filePath);
		this.DeviceSettingsList = JsonSerializer.Deserialize<ConcurrentDictionary<string, ConcurrentDictionary<string, string>>>(content);

		// Runs once at construction, before any ProcessAppSettings call reads the current
		// telemetry values from this service.
		this.telemetryConfigurationService.InitializeFromSavedConfiguration();

		this.context = clientContextProvider.Context;
		this.isRoom = clientContextProvider.IsRoom;
	}

	/// <summary>
	/// Pads single-digit hours with a leading zero: i = 7 gives "07:00:00", and i = 15 gives
	/// "15:00:00".
	/// </summary>
	private static string[] GetStartEndTimeConstraints()
	{
		var result = new List<string>();
		for (var i = 0; i < 24; i++)
		{
			result.Add(i < 10 ? $"0{i}:00:00" : $"{i}:00:00");
		}

		return result.ToArray();
	}

	public void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy)
	{
		telemetryConfigurationService.ProcessTelemetrySettings(policy);
	}

	/// <summary>
	/// Entry point for a device settings read. The settings are flattened, turned into a Zoo
	/// update, and sent only if the Valnenex namespace ends up with at least one property set, as
	/// SchemaNotEmptyOrNull judges it.
	/// </summary>
	public void ProcessDeviceSettings(DeviceSettingsRead settingsList, DeviceInfoStateEntityData deviceInfo, bool includeNullValues)
	{
		// The record copy carries the flattened list, so each compound sub-value is later matched
		// by its own name like a plain setting; the caller's settingsList is left unchanged.
		var expandedSettings = settingsList with { Settings = ExpandCompoundSettings(settingsList) };
		var entityData = this.GetZooEntityUpdateData(expandedSettings, deviceInfo, includeNullValues);

		// Valnenex is never null here because GetZooEntityUpdateData falls back to an empty
		// instance; this check decides whether it has any content. An empty update is only traced,
		// never sent.
		if (!SchemaNotEmptyOrNull(entityData.Data.Com.Valnenex))
		{
			logger.LogTrace(
				"Skipping empty zoo entity update for device with lens device ID: {DeviceId}, EntityUpdateData: {EntityUpdateData} ",
				deviceInfo.DeviceId,
				JsonSerializer.Serialize(entityData));
		}
		else
		{
			logger.LogInformation("Sending zoo entity settings update to cloud for device with lens device ID: {DeviceId}", deviceInfo.DeviceId);
			lensMessageSender.SendZooEntityUpdateMessage(entityData);
		}
	}

	/// <summary>
	/// Unlike the device path, this sends without an emptiness check, so an update whose Mtr part
	/// is null is still sent.
	/// </summary>
	public void ProcessMtrSettings(string mtrDeviceId, MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		var entityData = this.GetZooEntityForMtrSettings(mtrDeviceId, mtrSettingsRead, includeNullValues);
		logger.LogInformation("Sending zoo entity MTR settings update to cloud for MTR device ID: {DeviceId}", mtrDeviceId);
		lensMessageSender.SendZooEntityUpdateMessage(entityData);
	}

	/// <summary>
	/// Cached-settings overload: the telemetry and preload fields are replaced with live values
	/// from the telemetry service and the system database before building. The update is always
	/// sent.
	/// </summary>
	public void ProcessAppSettings(string applicationDeviceId, ApplicationSettingsUpdated cachedApplicationSettings)
	{
		var cloudCachedApplicationSettings = cachedApplicationSettings with
		{
			TelemetryReportsEnabled = this.telemetryConfigurationService.GetCurrentTelemetryEnabled(),
			TelemetryReportsServer = this.telemetryConfigurationService.GetCurrentTelemetryServer(),
			Preload = this.systemDatabase.IsPreloaded()
		};
		var entityData = this.GetZooEntityForApplicationSettings(applicationDeviceId, cloudCachedApplicationSettings);

		logger.LogInformation("Sending zoo entity settings update to cloud for App with lens device ID: {ApplicationDeviceId}", applicationDeviceId);
		lensMessageSender.SendZooEntityUpdateMessage(entityData);
	}

	/// <summary>
	/// Overload for uncached settings, which arrive as raw name and value pairs. It sends only when
	/// at least one of the two application schemas matched something.
	/// </summary>
	public void ProcessAppSettings(string applicationDeviceId, AppSettingsUpdatedEvent uncachedAppSettings)
	{
		var entityData = this.GetZooEntityForApplicationSettings(applicationDeviceId, uncachedAppSettings);
		if (!SchemaNotEmptyOrNull(entityData.Data.Com.Valnenex))
		{
			logger.LogTrace(
				"Skipping empty zoo entity update for device with lens device ID: {DeviceId}, EntityUpdateData: {EntityUpdateData} ",
				applicationDeviceId,
				JsonSerializer.Serialize(entityData));

			return;
		}

		logger.LogInformation("Sending zoo entity settings update to cloud for App with lens device ID: {ApplicationDeviceId}", applicationDeviceId);
		lensMessageSender.SendZooEntityUpdateMessage(entityData);
	}

	/// <summary>
	/// All three properties are always present. A missing enabled flag becomes false, and a missing
	/// server becomes an empty string. Preload is reported as read-only.
	/// </summary>
	private ManagementSchema GetApplicationManagementProperties(ApplicationSettingsUpdated settings)
	{
		return new ManagementSchema
		{
			ReportsEnabled = new BaseBoolProperty()
			{
				Data = new PropertyData<bool?>()
				{
					Value = settings.TelemetryReportsEnabled.GetValueOrDefault(),
					Mutable = true,
					Readable = true,
					Constraints = new ConstraintsData()
					{
						Options = ReportBoolTypeEventsConstraintsOptions
					}
				}
			},
			ReportsServer = new BaseStringProperty()
			{
				Data = new PropertyData<string>()
				{
					Value = settings.TelemetryReportsServer ?? "",
					Mutable = true,
					Readable = true
				}
			},
			Preload = new BaseBoolProperty()
			{
				Data = new PropertyData<bool?>()
				{
					Value = settings.Preload,
					Mutable = false,
					Readable = true,
					Constraints = new ConstraintsData()
					{
						Options = ReportBoolTypeEventsConstraintsOptions
					}
				}
			}
		};
	}

	/// <summary>
	/// Generic reflection mapper. For each public property of T it takes the first setting whose
	/// name equals the property name or its SettingName attribute, ignoring case. Only
	/// BaseBoolProperty, BaseStringProperty and BaseDataProperty properties are filled. It returns
	/// null when nothing was set, so that schema drops out of the update.
	/// </summary>
	private T? GetApplicationSchemaProperties<T>(AppSettingsUpdatedEvent appSettingsUpdated) where T : class, new()
	{
		// A null event or an empty settings array yields no schema at all, and this happens before
		// any reflection runs.
		if (appSettingsUpdated == null || appSettingsUpdated.Settings.Length == 0)
		{
			return null;
		}

		var schema = new T();
		var hasProperty = false;
		PropertyInfo[] schemaProperties = typeof(T).GetProperties();
		foreach (PropertyInfo schemaProp in schemaProperties)
		{
			var settingNameAttr = schemaProp.GetCustomAttribute<SettingNameAttribute>()?.Name;

			var setting = appSettingsUpdated.Settings.FirstOrDefault(s =>
				string.Equals(s.Name, schemaProp.Name, StringComparison.OrdinalIgnoreCase) ||
				(settingNameAttr != null && string.Equals(s.Name, settingNameAttr, StringComparison.OrdinalIgnoreCase)));

			// Settings with a null or empty value are skipped. A bool property whose text does not
			// parse, for example "yes", stays unset: the other branches test for different
			// property types, so the value does not fall through to them.
			if (setting != null && !string.IsNullOrEmpty(setting.Value))
			{
				if (schemaProp.PropertyType == typeof(BaseBoolProperty) && bool.TryParse(setting.Value, out bool boolValue))
				{
					schemaProp.SetValue(schema, new BaseBoolProperty
					{
						Data = new PropertyData<bool?>
						{
							Value = boolValue,
							Mutable = true,
							Readable = true,
							Constraints = new ConstraintsData { Options = ReportBoolTypeEventsConstraintsOptions }
						}
					});
					hasProperty = true;
				}
				else if (schemaProp.PropertyType == typeof(BaseStringProperty))
				{
					schemaProp.SetValue(schema, new BaseStringProperty
					{
						Data = new PropertyData<string>
						{
							Value = setting.Value,
							Mutable = true,
							Readable = true,
							Constraints = setting?.Constraints?.PossibleValues == null
								? null
								: new ConstraintsData { Options = setting.Constraints.PossibleValues }
						}
					});
					hasProperty = true;
				}
				else if (schemaProp.PropertyType == typeof(BaseDataProperty))
				{
					schemaProp.SetValue(schema, new BaseDataProperty
					{
						Data = new PropertyData
						{
							Value = setting.Value,
							Mutable = true,
							Readable = true,
							Constraints = setting?.Constraints == null
								? null
								: new ConstraintsData { Options = setting.Constraints.PossibleValues }
						}
					});
					hasProperty = true;
				}
			}
		}

		return hasProperty ? schema : null;
	}

	/// <summary>
	/// Ignores the update when its device ID equals the application ID, ignoring case.
	/// </summary>
	public void ProcessDeviceSoftwareSettings(string applicationDeviceId, DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
	{
		// Skip as we are already updating the settings using DeviceSettingsRead event
		// and not needed to send zoo entity data again.
		if (deviceSoftwareSettings.DeviceId.ToLower() == applicationDeviceId.ToLower())
		{
			return;
		}

		// The postpone count is parsed inside GetSoftwareProperties, and any exception it throws
		// is not caught on this path.
		var entityData = this.GetZooEntityForDeviceSoftwareSettings(deviceSoftwareSettings);
		logger.LogInformation("Sending zoo entity settings update to cloud for device software settings with device ID: {DeviceID}", deviceSoftwareSettings.DeviceId);
		this.lensMessageSender?.SendZooEntityUpdateMessage(entityData);
	}

	/// <summary>
	/// Fills AudioSchema property by property, in the same way as GetSchemaProperties, and then
	/// reconciles the ANC and transparency modes with the summary state. It returns null when no
	/// audio setting is present and includeNullValues is off.
	/// </summary>
	private AudioSchema? GetAudioSchemaProperties(DeviceSettingsRead settingList, bool includeNullValues)
	{
		if (!SchemaHasSettings<AudioSchema>(settingList) && !includeNullValues)
		{
			return null;
		}

		try
		{
			var schema = new AudioSchema();
			foreach (PropertyInfo property in typeof(AudioSchema).GetProperties())
			{
				object? value = this.GetPropertyValue(property, settingList, includeNullValues);
				if (value is null && includeNullValues)
				{
					// if no property value found, assing it to null which will result in a null property for each type
					// until a setting name is made mandatory e.g. [SettingName("Wireless LB Network name")] 
					value = NullPropertyValue(property);
				}

				property.SetValue(schema, value);
			}

			// With no summary value the modes are returned exactly as read; otherwise only the
			// mode the summary names as active keeps its value.
			string? summaryValue = schema.AncTransparencyState?.Data?.Value;
			if (string.IsNullOrWhiteSpace(summaryValue))
				return schema;

			const string off = "off";
			string NormalizeNoWhitespace(string value) =>
				new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());

			// The expected summaries become "AncModeActive" and "TransparencyModeActive". The
			// summary itself is not stripped of whitespace, so it matches only when it equals one
			// of these, ignoring case. An untranslated value such as "ancmodeactive", lowercased
			// by GetValueBasedOnType, does match.
			string ancActiveExpected = NormalizeNoWhitespace("Anc Mode Active");
			string transparencyActiveExpected = NormalizeNoWhitespace("Transparency Mode Active");

			bool summaryActiveWasAnc = string.Equals(summaryValue, ancActiveExpected, StringComparison.OrdinalIgnoreCase);
			bool summaryActiveWasTransparency = string.Equals(summaryValue, transparencyActiveExpected, StringComparison.OrdinalIgnoreCase);

			// Example: with the summary "ancmodeactive" and AncMode "high", AncMode stays "high"
			// (or becomes "off" if it had no value) and TransparencyMode becomes "off". Any other
			// summary value sets both to "off".
			var ancMode = summaryActiveWasAnc ? (schema.AncMode?.Data?.Value ?? off) : off;
			var transparencyMode = summaryActiveWasTransparency ? (schema.TransparencyMode?.Data?.Value ?? off) : off;

			// Rebuilds through record copies. A null AncMode or TransparencyMode, or one with null
			// Data, stays as it was, so the forced "off" lands only where a property with data
			// exists.
			schema = schema with
			{
				AncMode = schema.AncMode is { } ancModeProp
					? ancModeProp with { Data = ancModeProp.Data is { } ancModeData ? ancModeData with { Value = ancMode } : ancModeProp.Data }
					: schema.AncMode,
				TransparencyMode = schema.TransparencyMode is { } transparencyModeProp
					? transparencyModeProp with { Data = transparencyModeProp.Data is { } transparencyModeData ? transparencyModeData with { Value = transparencyMode } : transparencyModeProp.Data }
					: schema.TransparencyMode
			};

			return schema;
		}
		catch (Exception ex)
		{
			// Any reflection or conversion error drops the whole audio schema, not just the
			// property that failed.
			logger.LogError(ex, "Error while getting audio schema properties");
			return null;
		}
	}

	/// <summary>
	/// Builds the device update. The entity ID is lowercased. The Valnenex namespace comes from the
	/// recursive schema builder, or is empty if that returns null. Audio and Device are then
	/// assigned here, replacing whatever the generic pass put in those two properties.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityUpdateData(DeviceSettingsRead settingList, DeviceInfoStateEntityData deviceInfo, bool includeNullValues)
	{
		Valnenex? valnenexNamespaceProperties = GetSchemaProperties<Valnenex>(settingList, includeNullValues) ?? new Valnenex();

		return new DeviceZooEntityUpdateData()
		{
			EntityId = deviceInfo.DeviceId.ToLower(),
			Data = new Data()
			{
				Com = new Com()
				{
					Valnenex = valnenexNamespaceProperties with
					{
						Audio = GetAudioSchemaProperties(settingList, includeNullValues),
						Device = ValidateSchema(GetDeviceProperties(settingList, deviceInfo.ProductId, SchemaNotEmptyOrNull(valnenexNamespaceProperties)))
					}
				}
			}
		};
	}

	/// <summary>
	/// Either schema may be null when no setting name matches it. ProcessAppSettings checks for
	/// this before sending.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityForApplicationSettings(string applicationDeviceId, AppSettingsUpdatedEvent uncachedApplicationSettings)
	{
		return new DeviceZooEntityUpdateData()
		{
			EntityId = applicationDeviceId.ToLower(),
			Data = new Data()
			{
				Com = new Com()
				{
					Valnenex = new Valnenex()
					{
						ApplicationManagementSchema = GetApplicationSchemaProperties<ApplicationManagementSchema>(uncachedApplicationSettings),
						ApplicationSettingsSchema = GetApplicationSchemaProperties<ApplicationSettingsSchema>(uncachedApplicationSettings)
					}
				}
			}
		};
	}

	/// <summary>
	/// Audio and SoftwareUpdate may be null when their cached values are absent; ManagementSchema
	/// is always built.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityForApplicationSettings(string applicationDeviceId, ApplicationSettingsUpdated cachedApplicationSettings)
	{
		return new DeviceZooEntityUpdateData()
		{
			EntityId = applicationDeviceId.ToLower(),
			Data = new Data()
			{
				Com = new Com()
				{
					Valnenex = new Valnenex()
					{
						Audio = GetApplicationAudioProperties(cachedApplicationSettings),
						SoftwareUpdate = GetApplicationSoftwareUpdateProperties(cachedApplicationSettings),
						ManagementSchema = GetApplicationManagementProperties(cachedApplicationSettings)
					}
				}
			}
		};
	}

	/// <summary>
	/// Carries only the software update policy for the device named in the event, keyed by its
	/// lowercased ID.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityForDeviceSoftwareSettings(DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
	{
		return new DeviceZooEntityUpdateData()
		{
			EntityId = deviceSoftwareSettings.DeviceId.ToLower(),
			Data = new Data()
			{
				Com = new Com()
				{
					Valnenex = new Valnenex()
					{
						SoftwareUpdate = GetSoftwareProperties(deviceSoftwareSettings)
					}
				}
			}
		};
	}

	/// <summary>
	/// Mtr may be null when there are no settings or when building it failed.
	/// </summary>
	public DeviceZooEntityUpdateData GetZooEntityForMtrSettings(string mtrDeviceId, MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		return new DeviceZooEntityUpdateData()
		{
			EntityId = mtrDeviceId.ToLower(),
			Data = new Data()
			{
				Com = new Com()
				{
					Valnenex = new Valnenex()
					{
						Mtr = this.GetMtrSchema(mtrSettingsRead, includeNullValues)
					}
				}
			}
		};
	}

	/// <summary>
	/// True when any setting name belongs to schema T. An empty list gives false; Valnenex gives
	/// true as soon as any setting exists; a type missing from AvailableSettings gives false. The
	/// name match is case-sensitive.
	/// </summary>
	private static bool SchemaHasSettings<T>(DeviceSettingsRead settingList)
	{
		if (!settingList.Settings.Any())
		{
			return false;
		}

		// Valnenex Zoo Entity namespace always contains a property
		// so it should always be processed if there are any settings
		if (typeof(T) == typeof(Valnenex))
		{
			return true;
		}

		if (!AvailableSettings.TryGetValue(typeof(T), out var schemaSettings))
		{
			return false;
		}

		return settingList.Settings.Any(s => schemaSettings.Contains(s.Name));
	}

	/// <summary>
	/// Walks only properties whose type shares targetNamespace. A property type with more than one
	/// public property is treated as a nested schema, and the walk recurses into it, ignoring any
	/// SettingName on the outer property. Other properties are leaves and contribute their
	/// SettingName when it is not blank.
	/// </summary>
	private static IEnumerable<string> SettingsFromProperties(PropertyInfo[] properties, string? targetNamespace)
	{
		var result = new List<string>();

		foreach (var prop in properties.Where(prop => prop.PropertyType.Namespace == targetNamespace))
		{
			var settingName = (prop.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault() as SettingNameAttribute)?.Name;
			if (prop.PropertyType.GetProperties().Length > 1)
			{
				result.AddRange(SettingsFromProperties(prop.PropertyType.GetProperties(), targetNamespace));
			}
			else if (!string.IsNullOrWhiteSpace(settingName))
			{
				result.Add(settingName);
			}
		}

		return result;
	}

	/// <summary>
	/// Used at static initialisation to fill AvailableSettings, with the schema's own namespace as
	/// the boundary for recursion.
	/// </summary>
	private static IEnumerable<string> SupportedSchemaSettings<T>()
	{
		return SettingsFromProperties(typeof(T).GetProperties(), typeof(T).Namespace);
	}

	/// <summary>
	/// True when any property whose type sits in BaseStringProperty's namespace is non-null;
	/// properties of other types are ignored. Null placeholders are non-null objects, so with
	/// includeNullValues a schema holding only placeholders counts as not empty.
	/// </summary>
	private static bool SchemaNotEmptyOrNull<T>(T? schema)
	{
		if (schema is null)
		{
			return false;
		}

		return schema.GetType().GetProperties()
			.Where(prop =>
				prop.PropertyType.Namespace == typeof(BaseStringProperty).Namespace)
			.Select(prop =>
				prop.GetValue(schema))
			.Any(value =>
				value != null);
	}

	/// <summary>
	/// Turns a schema with nothing set into null so that it is left out of the update.
	/// </summary>
	private static T? ValidateSchema<T>(T? schema) where T : class, new()
	{
		if (!SchemaNotEmptyOrNull(schema))
		{
			return null;
		}

		return schema;
	}

	/// <summary>
	/// Builds DeviceSchema from the serial number, product ID, software version and three traits.
	/// The result is null when the list is empty, on any error, or when the return rule at the end
	/// rejects it.
	/// </summary>
	private DeviceSchema? GetDeviceProperties(DeviceSettingsRead settingList, string lensProductId, bool allowPidOnly)
	{
		if (!settingList.Settings.Any())
		{
			return null;
		}
		try
		{
			// remove "0x" prefix
			lensProductId = lensProductId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? lensProductId.Substring(2) : lensProductId;

			// remove "-unencrypted" suffix
			lensProductId = lensProductId.EndsWith("-unencrypted", StringComparison.OrdinalIgnoreCase)
				? lensProductId[..^"-unencrypted".Length] : lensProductId;

			// A product ID that cannot be parsed becomes -1. Together with the pid > 0 test below,
			// this leaves Pid out, as it does for a parsed 0.
			if (!int.TryParse(lensProductId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int pid))
			{
				logger.LogWarning("Inconvertible PID {LensProductId}, will not set device property com.valnenex.device.pid in Zoo Entity", lensProductId);
				pid = -1;
			}

			var schema = new DeviceSchema();

			// Read through GetValueBasedOnType, so the version is translated or lowercased like
			// any other value. A blank version is left out.
			var swVersion = this.GetValueBasedOnType<string>(settingList.Settings.FirstOrDefault(s => s.Name == "Device Info Version SW"))?.ToString();
			var hasSwVersion = !string.IsNullOrWhiteSpace(swVersion);
			if (hasSwVersion)
			{
				schema.SoftwareVersion = new BaseStringProperty()
				{
					Data = new PropertyData<string>()
					{
						Value = swVersion,
						Mutable = false,
						Readable = true
					}
				};
			}

			// The serial number comes from the read itself, not from a setting, and is lowercased.
			if (!string.IsNullOrWhiteSpace(settingList.SerialNumber))
			{
				schema.SerialNumber = new BaseStringProperty()
				{
					Data = new PropertyData<string>()
					{
						Value = settingList.SerialNumber.ToLower(),
						Mutable = false,
						Readable = true
					}
				};
			}

			if (pid > 0)
			{
				schema.Pid = new BaseIntProperty()
				{
					Data = new PropertyData<int?>()
					{
						Value = pid,
						Readable = true,
						Mutable = false
					}
				};
			}

			// The trait's setting name is taken from the SettingName attribute on
			// DeviceTraitsSchema.SupportsCameraSnapshot. The setting only has to be present; the
			// reported value is true and readable in a room context, and null and unreadable
			// otherwise.
			var supportsCameraSnapshotName = typeof(DeviceTraitsSchema).GetProperty("SupportsCameraSnapshot")?.GetCustomAttribute<SettingNameAttribute>()?.Name;
			if (!string.IsNullOrEmpty(supportsCameraSnapshotName)
				&& settingList.Settings.Any(s => s.Name == supportsCameraSnapshotName))
			{
				schema = schema with
				{
					Traits = new DeviceTraitsSchema()
					{
						SupportsCameraSnapshot = new BaseBoolProperty
						{
							Data = new()
							{
								Value = this.isRoom ? true : null,
								Mutable = false,
								Readable = this.isRoom
							}
						}
					}
				};
			}

			// Convert the ear cushion type into an ear cup mode representation for reporting to Zoo
			var earCushionTypeSetting = settingList.Settings.FirstOrDefault(s => s.Name == EarCushionTypeSettingName);
			if (earCushionTypeSetting is not null)
			{
				// The cushion value goes through translation or lowercasing before
				// ToEarCushionType. Any result other than OnEar or OverEar leaves the EarCupMode
				// trait out.
				var earCupModeValue = this.GetValueBasedOnType<string>(earCushionTypeSetting).ToEarCushionType() switch
				{
					EarCushionType.OnEar => EarCupModeOnEar,
					EarCushionType.OverEar => EarCupModeOverEar,
					_ => null
				};

				if (earCupModeValue is not null)
				{
					// Merges into any Traits already set by the camera snapshot step instead of
					// replacing them.
					schema = schema with
					{
						Traits = (schema.Traits ?? new()) with
						{
							EarCupMode = new()
							{
								Data = new()
								{
									Value = earCupModeValue,
									Mutable = false,
									Readable = true,
									Constraints = new()
									{
										Options = EarCupModeConstraintOptions
									}
								}
							}
						}
					};
				}
			}

			// add 'querySku' if setting is present in settingList
			var querySkuProperty = settingList.Settings.FirstOrDefault(s => s.Name == "Query SKU");

			if (querySkuProperty != null)
			{
				// Query SKU constraints are copied from Meta.PossibleValues as they are, without
				// the translation applied to the value itself.
				var deviceQuerySku = this.GetValueBasedOnType<string>(querySkuProperty);

				if (!string.IsNullOrWhiteSpace(deviceQuerySku))
				{
					schema = schema with
					{
						Traits = (schema.Traits ?? new()) with
						{
							QuerySku = new BaseStringProperty
							{
								Data = new()
								{
									Value = deviceQuerySku,
									Mutable = false,
									Readable = true,
									Constraints = querySkuProperty.Meta?.PossibleValues == null
										? null : new ConstraintsData
										{
											Options = querySkuProperty.Meta.PossibleValues.ToArray()
										}
								}
							}
						}
					};
				}
			}

			// Kept when there is a software version, when the caller allows a schema with only pid
			// and serial, or when any trait was set. Example: a read with a serial number and a
			// valid pid but no version, no traits and an empty namespace gives null.
			return hasSwVersion || allowPidOnly || schema.Traits != null ? schema : null;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error in Zoo Entity Device properties");
			return null;
		}
	}

	/// <summary>
	/// Exact, case-sensitive lookup of the first setting named propertyName. A setting that is
	/// missing, lacks metadata or has a null value gives null, which GetPropertyValue may then turn
	/// into a placeholder. The value is written through a property named "Data" found by
	/// reflection.
	/// </summary>
	private T? GetProperty<T, R>(IImmutableList<Setting> settingList, string propertyName) where T : class, new()
	{
		var setting = settingList?.FirstOrDefault(prop => prop.Name == propertyName);
		if (setting == null)
		{
			return null;
		}

		var propertyData = GetPropertyData<R>(setting);
		if (propertyData == null || propertyData.Value == null)
		{
			return null;
		}

		var response = new T();
		typeof(T).GetProperty("Data")?.SetValue(response, new PropertyData<R>()
		{
			Value = propertyData.Value,
			Constraints = propertyData.Constraints,
			Mutable = propertyData.Mutable,
			Readable = propertyData.Readable
		});
		return response;
	}

	/// <summary>
	/// The value comes from the setting's AutoMode, not from its value. It is writable unless
	/// Meta.ReadOnly is true, so a null ReadOnly counts as writable.
	/// </summary>
	private static LinkedAutoModeProperty? GetLinkedAutoModeProperty(IImmutableList<Setting> settingList, string propertyName)
	{
		var setting = settingList?.FirstOrDefault(prop => prop.Name == propertyName);
		if (setting == null)
		{
			return null;
		}

		return new LinkedAutoModeProperty
		{
			Data = new PropertyData<bool?>()
			{
				Mutable = setting.Meta.ReadOnly != true,
				Readable = true,
				Constraints = new ConstraintsData
				{
					Options = new[] { "true", "false" },
				},
				Value = setting.AutoMode,
			}
		};
	}

	/// <summary>
	/// Placeholder per property type. String and bool use the shared static instances; int, linked
	/// auto mode and data properties get a new object on each call; any other type, including
	/// nested schemas, gets null.
	/// </summary>
	private static object? NullPropertyValue(PropertyInfo property)
	{
		return property.PropertyType switch
		{
			var type when type == typeof(BaseStringProperty) => stringNullValue,
			var type when type == typeof(BaseBoolProperty) => boolNullValue,
			var type when type == typeof(BaseIntProperty) => new BaseIntProperty()
			{
				Data = new PropertyData<int?>()
				{
					Value = null,
					Mutable = false,
					Readable = false
				}
			},
			var type when type == typeof(LinkedAutoModeProperty) => new LinkedAutoModeProperty
			{
				Data = new PropertyData<bool?>()
				{
					Value = null,
					Mutable = false,
					Readable = false
				}
			},
			var type when type == typeof(BaseDataProperty) => new BaseDataProperty
			{
				Data = new PropertyData
				{
					Value = null,
					Mutable = false,
					Readable = false
				}
			},
			_ => null
		};
	}

	/// <summary>
	/// Dispatches on the property's CLR type. Types other than the four listed, BaseDataProperty
	/// among them, give null.
	/// </summary>
	private object? GetPropertyValueFromSettingsList(IImmutableList<Setting> settingList, PropertyInfo property, string propertyName)
	{
		return property.PropertyType switch
		{
			var type when type == typeof(BaseStringProperty) => GetProperty<BaseStringProperty, string>(settingList, propertyName),
			var type when type == typeof(BaseBoolProperty) => GetProperty<BaseBoolProperty, bool?>(settingList, propertyName),
			var type when type == typeof(BaseIntProperty) => GetProperty<BaseIntProperty, int?>(settingList, propertyName),
			var type when type == typeof(LinkedAutoModeProperty) => GetLinkedAutoModeProperty(settingList, propertyName),
			_ => null
		};
	}

	/// <summary>
	/// Settings without metadata give null. Mutable is false only when ReadOnly is explicitly true.
	/// </summary>
	private PropertyData<T>? GetPropertyData<T>(Setting setting)
	{
		if (setting == null || setting.Meta == null)
		{
			return null;
		}

		try
		{
			return new PropertyData<T>()
			{
				Mutable = setting.Meta.ReadOnly != true,
				Readable = true,
				Constraints = this.GetOptionsFromMetaData(setting),
				Value = this.GetValueBasedOnType<T>(setting)
			};
		}
		catch (Exception ex)
		{
			this.logger.LogError(ex, "Error while fetching setting value for {Name}", setting.Name);
			return null;
		}
	}

	/// <summary>
	/// Builds constraint options. Settings of type "int" give min, max and step in that order;
	/// other settings give their possible values. Null or empty entries are removed, so an int
	/// without a step yields two entries, and no entries at all yields null.
	/// </summary>
	private ConstraintsData? GetOptionsFromMetaData(Setting setting)
	{
		if (setting?.Meta is null)
		{
			return null;
		}

		var options = new List<string>();
		if (setting.Meta.Type == "int")
		{
			options.Add(setting.Meta.MinRange?.ToString());
			options.Add(setting.Meta.MaxRange?.ToString());
			options.Add(setting.Meta.RangeStep?.ToString());
		}
		else
		{
			options.AddRange(setting.Meta.PossibleValues ?? new List<string>());
		}
		options.RemoveAll(string.IsNullOrEmpty);

		if (!options.Any())
		{
			return null;
		}

		// With a translation entry, each option is replaced by its key and options without a key
		// are dropped. Example: table {"Low": "lo"} with options ["LO", "hi"] gives ["Low"]. If no
		// option maps, the original options are kept unchanged, not lowercased. Settings without
		// an entry are lowercased instead.
		var transOptions = new List<string>();
		if (this.DeviceSettingsList != null && this.DeviceSettingsList.TryGetValue(
				setting.Name, out var transDictionary))
		{
			if (transDictionary is not null)
			{
				foreach (var option in options)
				{
					var transKey = transDictionary.FirstOrDefault(trans => trans.Value.ToLower() == option?.ToLower()).Key;
					if (!string.IsNullOrEmpty(transKey))
					{
						transOptions.Add(transKey);
					}
				}
			}
		}
		else
		{
			options = options.Select<string, string?>(value => value?.ToLower()).ToList();
		}

		if (transOptions.Any())
		{
			options = transOptions;
		}

		return new ConstraintsData()
		{
			Options = options.ToArray()
		};
	}

	/// <summary>
	/// Picks the raw field named by Meta.Type; "unknown" gives an empty string and other types fall
	/// back to Value. The value is then translated or lowercased and converted to T, or to its
	/// underlying type when T is nullable. Example: bool true becomes "True", then "true", then
	/// true. Conversion errors, such as a translated key aimed at int, are logged and return
	/// default.
	/// </summary>
	private T? GetValueBasedOnType<T>(Setting? setting)
	{
		if (setting?.Meta is null)
		{
			return default;
		}

		try
		{
			object? value = setting.Meta.Type switch
			{
				"string" => setting.ValueString,
				"bool" => setting.ValueBool?.ToString(),
				"int" => setting.ValueInt?.ToString(),
				"enum" => setting.ValueEnum?.ToString(),
				"unknown" => "",
				_ => setting?.@Value
			};

			if (setting is not null && this.DeviceSettingsList != null && this.DeviceSettingsList.TryGetValue(
				setting.Name, out var transDictionary))
			{
				if (transDictionary is not null)
				{
					// When no entry matches, FirstOrDefault returns a default pair with a null
					// key, so the value stays as it is. In this branch it is not lowercased.
					var transKey = transDictionary.FirstOrDefault(
						trans => trans.Value.ToLower() == value?.ToString()?.ToLower()).Key;
					if (!string.IsNullOrEmpty(transKey))
					{
						value = transKey;
					}
				}
			}
			else
			{
				value = value?.ToString()?.ToLower();
			}

			// Converting a null raw value to a value type throws here, and the catch below then
			// logs it and returns default.
			return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
		}
		catch (Exception ex)
		{
			this.logger.LogError(ex, "Error while fetching setting value for {Name}", setting.Name);
			return default;
		}
	}

	/// <summary>
	/// Replaces a compound setting with one plain setting per sub-value, but only when the number
	/// of sub-values equals the number of compound metadata entries. Sub-values are paired with
	/// metadata by position, and entries with null metadata or a null Value are dropped. Every
	/// other setting is copied through unchanged, and the order is preserved.
	/// </summary>
	private IImmutableList<Setting> ExpandCompoundSettings(DeviceSettingsRead settingList)
	{
		IImmutableList<Setting> expandedSettings = ImmutableList.Create<Setting>();

		foreach (Setting setting in settingList.Settings)
		{
			if (setting.ValueCompound != null
				&& setting.ValueCompound.Count > 0
				&& setting.Meta.Compound != null
				&& setting.Meta.Compound.Length == setting.ValueCompound.Count)
			{
				foreach (var valueCompound in setting.ValueCompound)
				{
					var metaCompound = setting.Meta.Compound[setting.ValueCompound.IndexOf(valueCompound)];
					if (metaCompound != null && valueCompound.Value != null)
					{
						expandedSettings =
							expandedSettings.Add(this.SettingFromBusListSettingCompound(valueCompound, metaCompound));
					}
				}
			}
			else
			{
				expandedSettings = expandedSettings.Add(setting);
			}
		}

		return expandedSettings;
	}

	/// <summary>
	/// The flattened setting takes the sub-value's own name, so lookups by name reach it directly.
	/// AutoMode is not carried over.
	/// </summary>
	private Setting SettingFromBusListSettingCompound(BusListSettingsValueCompound compoundSetting, BusListSettingsMetadataCompound compoundMeta)
	{
		return new Setting
		{
			Meta = this.SettingsMetadataFromCompound(compoundMeta),
			Value = compoundSetting.Value,
			ValueInt = compoundSetting.ValueInt,
			ValueString = compoundSetting.ValueString,
			ValueBool = compoundSetting.ValueBool,
			ValueEnum = compoundSetting.ValueEnum,
			Name = compoundSetting.Name
		};
	}

	/// <summary>
	/// Missing readable or writable flags count as true, which makes the flattened setting visible
	/// and enabled by default. Auto mode is always marked unsupported.
	/// </summary>
	private ValnenexDeviceApi.BusListSettingsMetadata SettingsMetadataFromCompound(BusListSettingsMetadataCompound compoundMeta)
	{
		var result = new ValnenexDeviceApi.BusListSettingsMetadata
		{
			DefaultValue = compoundMeta.DefaultValue,
			DefaultIntValue = compoundMeta.DefaultIntValue,
			DefaultStringValue = compoundMeta.DefaultStringValue,
			DefaultBoolValue = compoundMeta.DefaultBoolValue,
			DefaultEnumValue = compoundMeta.DefaultEnumValue,
			DefaultStructArrayValue = compoundMeta.DefaultStructArrayValue,
			PossibleValues = compoundMeta.PossibleValues,
			MinRange = compoundMeta.MinRange,
			MaxRange = compoundMeta.MaxRange,
			RangeStep = compoundMeta.RangeStep,
			Type = compoundMeta.Type,
			IsAutoSupported = false
		};

		bool? meta_Readable = compoundMeta.IsReadable;
		result.Visible = meta_Readable.HasValue ? compoundMeta.IsReadable.Value : true;

		bool? meta_Writable = compoundMeta.IsWritable;
		result.Enabled = meta_Writable.HasValue ? compoundMeta.IsWritable.Value : true;

		return result;
	}

	/// <summary>
	/// Each policy member is null when its cached value is absent, and the schema is null only when
	/// all three are.
	/// </summary>
	private SoftwareUpdateSchema? GetApplicationSoftwareUpdateProperties(ApplicationSettingsUpdated cachedApplicationSettings)
	{
		SoftwareUpdateSchema schema = new SoftwareUpdateSchema()
		{
			Policy = new Policy()
			{
				Auto = (Auto)this.GetApplicationSettingsData(nameof(SoftwareUpdateSchema.Policy.Auto), cachedApplicationSettings),
				AllowUpdatePostponeTimes =
					(BaseIntProperty)this.GetApplicationSettingsData(nameof(SoftwareUpdateSchema.Policy.AllowUpdatePostponeTimes), cachedApplicationSettings),
				DisableSoftwareUpdate = (BaseBoolProperty)this.GetApplicationSettingsData(nameof(SoftwareUpdateSchema.Policy.DisableSoftwareUpdate), cachedApplicationSettings)
			}
		};

		return schema.Policy.Auto is not null
			   || schema.Policy.AllowUpdatePostponeTimes is not null
			   || schema.Policy.DisableSoftwareUpdate is not null
			   ? schema : null;
	}

	/// <summary>
	/// Fills only properties that carry a SettingName, looking each up in the MTR settings by that
	/// name. It returns null when no property of a type in BaseStringProperty's namespace ended up
	/// set.
	/// </summary>
	private T? GetMtrSchemaMember<T>(MtrSettingsRead mtrSettingsRead) where T : class, new()
	{
		if (!mtrSettingsRead.Settings.Any())
		{
			return null;
		}

		T schemaData = new();
		foreach (PropertyInfo property in typeof(T).GetProperties())
		{
			if ((property.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault()
				 is SettingNameAttribute settingName)
			    && mtrSettingsRead.Settings is not null)
			{
				property.SetValue(schemaData,
					this.GetPropertyValueFromSettingsList(mtrSettingsRead.Settings, property, settingName.Name));
			}
		}

		if (!SchemaNotEmptyOrNull(schemaData))
		{
			return null;
		}

		return schemaData;
	}

	/// <summary>
	/// Any exception from the four sub-builders drops the whole MTR schema.
	/// </summary>
	private MtrSchema? GetMtrSchema(MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		if (!mtrSettingsRead.Settings.Any())
		{
			return null;
		}

		try
		{
			return new MtrSchema
			{
				Mirivo = this.GetMtrSchemaMember<MirivoSchema>(mtrSettingsRead),
				AudioService = this.GetMtrAudioService(mtrSettingsRead, includeNullValues),
				ConsoleControlService = this.GetMtrConsoleControlService(mtrSettingsRead),
				CameraSnapshot = this.GetMtrCameraSnapshot(mtrSettingsRead, includeNullValues),
			};
		}
		catch (Exception ex)
		{
			this.logger.LogError(ex, "Error while getting MTR settings for entity update");
			return null;
		}
	}

	/// <summary>
	/// The audio service is reported only in the RoomPcMtr context. In other contexts it is null,
	/// or placeholders when includeNullValues is set.
	/// </summary>
	private AudioServiceSchema? GetMtrAudioService(MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		if (this.context != Context.RoomPcMtr)
		{
			return !includeNullValues ? null : new AudioServiceSchema
			{
				Enabled = boolNullValue,
				Version = stringNullValue
			};
		}
		else
			return this.GetMtrSchemaMember<AudioServiceSchema>(mtrSettingsRead);
	}

	/// <summary>
	/// Reported only in a room context. A room with no matching setting still gets a schema whose
	/// Version is the null placeholder, whatever includeNullValues is.
	/// </summary>
	private ConsoleControlServiceSchema? GetMtrConsoleControlService(MtrSettingsRead mtrSettingsRead)
	{
		if (!this.isRoom)
		{
			return null;
		}

		var consoleControlService = this.GetMtrSchemaMember<ConsoleControlServiceSchema>(mtrSettingsRead);

		if (consoleControlService is null)
		{
			consoleControlService = new ConsoleControlServiceSchema();
			consoleControlService.Version = stringNullValue;
		}

		return consoleControlService;
	}

	/// <summary>
	/// Camera snapshot settings are read only in a room context. Otherwise they are null, or a
	/// placeholder when includeNullValues is set.
	/// </summary>
	private CameraSnapshotSchema? GetMtrCameraSnapshot(MtrSettingsRead mtrSettingsRead, bool includeNullValues)
	{
		if (!this.isRoom)
		{
			return !includeNullValues ? null : new CameraSnapshotSchema
			{
				CameraSnapshotEnabled = boolNullValue
			};
		}
		else
			return this.GetMtrSchemaMember<CameraSnapshotSchema>(mtrSettingsRead);
	}

	/// <summary>
	/// Null when the cached settings have no acoustic events flag, which lets Audio drop out of the
	/// application update.
	/// </summary>
	private AudioSchema? GetApplicationAudioProperties(ApplicationSettingsUpdated cachedApplicationSettings)
	{
		var data = new AudioSchema()
		{
			ReportAcousticEvents = (BaseBoolProperty)this.GetApplicationSettingsData(nameof(AudioSchema.ReportAcousticEvents), cachedApplicationSettings)
		};

		return data.ReportAcousticEvents is null ? null : data;
	}

	/// <summary>
	/// Returns a property for a recognised name only when its cached value is present. Any case
	/// whose value is missing, and any other name, reaches the warning below and returns null.
	/// </summary>
	private object GetApplicationSettingsData(string propertyName, ApplicationSettingsUpdated cachedApplicationSettings)
	{
		switch (propertyName)
		{
			case nameof(AudioSchema.ReportAcousticEvents):
				if (cachedApplicationSettings.ReportAcousticEvents.HasValue)
				{
					return new BaseBoolProperty()
					{
						Data = new PropertyData<bool?>()
						{
							Value = cachedApplicationSettings.ReportAcousticEvents.Value,
							Mutable = true,
							Readable = true,
							Constraints = new ConstraintsData()
							{
								Options = ReportBoolTypeEventsConstraintsOptions
							}
						}
					};
				}
				break;
			case nameof(SoftwareUpdateSchema.Policy.Auto):
				// Auto is built only when StartTime is non-empty. EndTime and CheckInterval are
				// copied as they are, even when they are empty.
				if (!string.IsNullOrEmpty(cachedApplicationSettings.StartTime))
				{
					return new Auto()
					{
						TimeFrame = new TimeFrame()
						{
							StartTime = new BaseDataProperty()
							{
								Data = new PropertyData()
								{
									Value = cachedApplicationSettings.StartTime,
									Mutable = true,
									Readable = true,
									Constraints = new ConstraintsData()
									{
										Options = StartEndTimeConstraintOptions
									}
								}
							},
							EndTime = new BaseDataProperty()
							{
								Data = new PropertyData()
								{
									Value = cachedApplicationSettings.EndTime,
									Mutable = true,
									Readable = true,
									Constraints = new ConstraintsData()
									{
										Options = StartEndTimeConstraintOptions
									}
								}
							},
							CheckInterval = new BaseDataProperty()
							{
								Data = new PropertyData()
								{
									Value = cachedApplicationSettings.CheckInterval,
									Mutable = true,
									Readable = true,
									Constraints = new ConstraintsData()
									{
										Options = CheckIntervalConstraintsOptions
									}
								}
							}
						}
					};
				}
				break;
			case nameof(SoftwareUpdateSchema.Policy.AllowUpdatePostponeTimes):
				if (cachedApplicationSettings.PostponeUpdateTimes.HasValue)
				{
					return new BaseIntProperty()
					{
						Data = new PropertyData<int?>()
						{
							Value = cachedApplicationSettings.PostponeUpdateTimes.Value,
							Mutable = true,
							Readable = true,
							Constraints = new ConstraintsData()
							{
								Options = AllowFirmwareUpdatePostponeTimesConstraintsOptions
							}
						}
					};
				}
				break;
			case nameof(SoftwareUpdateSchema.Policy.DisableSoftwareUpdate):
				if (cachedApplicationSettings.DisableSoftwareUpdate.HasValue)
				{
					return new BaseBoolProperty()
					{
						Data = new PropertyData<bool?>()
						{
							Value = cachedApplicationSettings.DisableSoftwareUpdate.Value,
							Mutable = true,
							Readable = true,
							Constraints = new ConstraintsData()
							{
								Options = ReportBoolTypeEventsConstraintsOptions
							}
						}
					};
				}
				break;
		}

		this.logger.LogWarning("Application Setting {PropertyName} not recognized, returning null.", propertyName);
		return null;
	}

	/// <summary>
	/// Sets only AllowFirmwareUpdatePostponeTimes. int.Parse throws when the text is null or not a
	/// number, and nothing here catches that.
	/// </summary>
	private SoftwareUpdateSchema GetSoftwareProperties(DeviceSoftwareSettingsUpdated deviceSoftwareSettings)
	{
		var data = new SoftwareUpdateSchema();
		data.Policy = new Policy()
		{
			AllowFirmwareUpdatePostponeTimes = new BaseIntProperty()
			{
				Data = new PropertyData<int?>()
				{
					Value = int.Parse(deviceSoftwareSettings.AllowUpdatePostponeTimes),
					Mutable = true,
					Readable = true,
					Constraints = new ConstraintsData()
					{
						Options = AllowFirmwareUpdatePostponeTimesConstraintsOptions
					}
				}
			}
		};
		return data;
	}

	/// <summary>
	/// Returns the setting-derived value when the property has a SettingName and a match. Otherwise
	/// it returns the placeholder when includeNullValues is set, and null when it is not.
	/// </summary>
	private object? GetPropertyValue(PropertyInfo property, DeviceSettingsRead settingList, bool includeNullValues)
	{
		object? nullValue = includeNullValues ? NullPropertyValue(property) : null;
		if ((property.GetCustomAttributes(typeof(SettingNameAttribute), false).FirstOrDefault()
			 is SettingNameAttribute settingName))
		{
			return GetPropertyValueFromSettingsList(settingList.Settings, property, settingName.Name) ??
				   nullValue;
		}

		return nullValue;
	}

	/// <summary>
	/// Recursive schema builder. Nested schema properties, recognised by their type's simple name,
	/// are built by a recursive call, and ValidateSchema drops any that come back empty. All other
	/// properties go through GetPropertyValue. Because placeholders count as content, nested
	/// schemas survive under includeNullValues.
	/// </summary>
	private T? GetSchemaProperties<T>(DeviceSettingsRead settingList, bool includeNullValues) where T : class, new()
	{
		if (!SchemaHasSettings<T>(settingList) && !includeNullValues)
		{
			return null;
		}

		try
		{
			var schema = new T();
			foreach (PropertyInfo property in typeof(T).GetProperties())
			{
				object? value = property.PropertyType.Name switch
				{
					nameof(GeneralSchema) =>
						ValidateSchema(this.GetSchemaProperties<GeneralSchema>(settingList, includeNullValues)),
					nameof(VideoSchema) =>
						ValidateSchema(this.GetSchemaProperties<VideoSchema>(settingList, includeNullValues)),
					nameof(CustomSchema) =>
						ValidateSchema(this.GetSchemaProperties<CustomSchema>(settingList, includeNullValues)),
					nameof(CallControlSchema) =>
						ValidateSchema(this.GetSchemaProperties<CallControlSchema>(settingList, includeNullValues)),
					nameof(WirelessSchema) =>
						ValidateSchema(this.GetSchemaProperties<WirelessSchema>(settingList, includeNullValues)),
					nameof(ValnenexPerimeter) =>
						ValidateSchema(this.GetSchemaProperties<ValnenexPerimeter>(settingList, includeNullValues)),
					nameof(PresenterTracking) =>
						ValidateSchema(this.GetSchemaProperties<PresenterTracking>(settingList, includeNullValues)),
					nameof(ManagementSchema) =>
						ValidateSchema(this.GetSchemaProperties<ManagementSchema>(settingList, includeNullValues)),
					nameof(DisplaySchema) =>
						ValidateSchema(this.GetSchemaProperties<DisplaySchema>(settingList, includeNullValues)),
					_ => GetPropertyValue(property, settingList, includeNullValues)
				};
				object? val = value;
				// For nested schema types NullPropertyValue also returns null, so a dropped nested
				// schema stays null even when includeNullValues is set.
				if (val is null && includeNullValues)
				{
					// if no property value found, assing it to null which will result in a null property for each type
					// until a setting name is made mandatory e.g. [SettingName("Wireless LB Network name")] 
					val = NullPropertyValue(property);
				}

				property.SetValue(schema, val);
			}

			return schema;
		}
		catch (Exception ex)
		{
			// An error anywhere drops this schema and every schema nested in it; for the Valnenex
			// namespace, the caller then falls back to an empty instance.
			this.logger.LogError(ex, "Error while getting schema properties for type {Type}", typeof(T).Name);
			return default;
		}
	}
}
