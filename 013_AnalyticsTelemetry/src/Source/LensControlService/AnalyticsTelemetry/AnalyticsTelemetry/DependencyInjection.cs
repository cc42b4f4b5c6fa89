/*
 * Registers the analytics telemetry pieces: one shared reporter factory and the hosted service
 * that consumes device events. Returns the collection for chaining.
 */
using LensControlService.AnalyticsTelemetry;
using LensControlService.AnalyticsTelemetry.Reporters;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseAnalyticsTelemetry(this IServiceCollection services)
    {
        services.AddSingleton<IAnalyticsReporterFactory, AnalyticsReporterFactory>();
        services.AddHostedService<AnalyticsTelemetryService>();
        return services;
    }
}
