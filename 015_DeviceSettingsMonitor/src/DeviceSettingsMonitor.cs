/*
 * Registers the two hosted settings-monitor services and binds the "SettingsMonitoring"
 * configuration section to SettingsMonitoringOptions, which the intermittent monitor reads in its
 * constructor; the collection is returned so calls can be chained.
 */
using LensControlService.Events;
using LensControlService.Utilities.ConfigurationOptions;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
	public static IServiceCollection UseDeviceSettingsMonitor(
		this IServiceCollection services,
		IConfiguration configuration)
	{
		services.AddHostedService<DeviceSettingsMonitor.DeviceSettingsIntermittentMonitorService>();
		services.AddHostedService<DeviceSettingsMonitor.DocksTelemetry.DocksTelemetrySettingsMonitorBackgroundService>();

		services.Configure<SettingsMonitoringOptions>(configuration.GetSection("SettingsMonitoring"));

		return services;
	}
}
