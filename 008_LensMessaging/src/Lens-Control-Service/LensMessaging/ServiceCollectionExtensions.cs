/*
 * Binds TelemetryForwarderOptions to the "TelemetryForwarder" configuration section and registers
 * the telemetry forwarder as a singleton, returning the collection for chaining.
 */
using LensControlService.LensMessaging.TelemetryForwarder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.LensMessaging
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection UseTelemetryForwarderCompliance(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            services.Configure<TelemetryForwarderOptions>(configuration.GetSection("TelemetryForwarder"));
            // With singleton lifetime, every consumer resolved from the container shares one
            // forwarder instance.
            services.AddSingleton<ITelemetryForwarder, TelemetryForwarder.TelemetryForwarder>();

            return services;
        }
    }
}
