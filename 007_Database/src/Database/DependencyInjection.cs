/*
 * Registers the storage services as singletons through chainable extension methods on
 * IServiceCollection. Each method returns the collection it was given, so calls can be strung
 * together at startup. The two system-database methods are alternatives, one per platform.
 */
using LensControlService.Database;
using LensControlService.Database.System;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseProgramDataDatabase(this IServiceCollection services,
        IConfiguration configuration)
    {
        // Binds ProgramDataDatabaseOptions to the configuration section named after
        // ProgramDataDatabase. Keys missing from that section keep the property defaults of 10
        // retries and 500 ms.
        return services
            .AddSingleton<IKeyValueDatabase, ProgramDataDatabase>()
            .Configure<ProgramDataDatabaseOptions>(configuration.GetSection(ProgramDataDatabaseOptions.Section));
    }

    public static IServiceCollection UseObjectDatabase(this IServiceCollection services)
    {
        return services.AddSingleton<IObjectDatabase, JsonObjectDatabase>();
    }

    public static IServiceCollection UseProtectedStorage(this IServiceCollection services)
    {
        return services.AddSingleton<IProtectedStorage, ProtectedStorage>();
    }

    public static IServiceCollection UseWindowsRegistrySystemDatabase(this IServiceCollection services)
    {
        return services
            .AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>()
            .AddSingleton<ISystemDatabase, WindowsRegistrySystemDatabase>();
    }

    /// <summary>
    /// Both platform methods map ISystemDatabase, so if both run, the container resolves the one
    /// registered last.
    /// </summary>
    public static IServiceCollection UseMacSystemDatabase(this IServiceCollection services)
    {
        return services.AddSingleton<ISystemDatabase, MacSystemDatabase>();
    }
}
