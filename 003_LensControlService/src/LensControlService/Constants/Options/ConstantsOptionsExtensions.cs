/*
 * Binds the "Constants" configuration section to ConstantsOptions, so the options system can
 * supply it to other services.
 */
using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.Utilities.ConfigurationOptions;

public static class ConstantsOptionsExtensions
{
    public static IServiceCollection UseConstantsOptions(this IServiceCollection services, IConfiguration configuration)
    {
        // Returns the same collection so registrations can be chained.
        return services.Configure<ConstantsOptions>(configuration.GetSection("Constants"));
    }
}
