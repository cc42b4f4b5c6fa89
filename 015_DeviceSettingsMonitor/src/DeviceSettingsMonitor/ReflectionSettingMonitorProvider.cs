/*
 * Finds every concrete subclass of SettingMonitorBase in the assembly that declares that base,
 * ordered by full name with ordinal comparison, and creates a new instance of each on every
 * CreateMonitors call. The type scan runs once, lazily, and is shared by all provider instances.
 */
using System.Reflection;

namespace LensControlService.DeviceSettingsMonitor;

internal sealed class ReflectionSettingMonitorProvider : ISettingMonitorProvider
{
	private static readonly Lazy<IReadOnlyCollection<Type>> monitorTypes = new(CreateMonitorTypes);

	public IReadOnlyCollection<SettingMonitorBase> CreateMonitors()
	{
		var monitors = new List<SettingMonitorBase>();
		// A monitor type without a public parameterless constructor makes this call throw.
		monitors.AddRange(monitorTypes.Value.Select(monitorType => (SettingMonitorBase)Activator.CreateInstance(monitorType)!));
		return monitors.AsReadOnly();
	}

	private static IReadOnlyCollection<Type> CreateMonitorTypes()
	{
		Assembly? assembly = Assembly.GetAssembly(typeof(SettingMonitorBase));
		if (assembly is null)
		{
			return Array.Empty<Type>();
		}

		var monitorTypes = new List<Type>();
		monitorTypes.AddRange(assembly.GetTypes()
			.Where(monitorType => monitorType.IsClass && !monitorType.IsAbstract && monitorType.IsSubclassOf(typeof(SettingMonitorBase)))
			.OrderBy(monitorType => monitorType.FullName, StringComparer.Ordinal));

		return monitorTypes.AsReadOnly();
	}
}
