/*
 * Shared startup for the platform programs. It asks the subclass for its folders and builds one
 * configuration, which drives both the log options and the host. File logging is set up before the
 * host exists. It then hooks process-wide exception handlers, builds a generic host on that same
 * configuration and hands the host to the subclass. The handlers are removed and logs flushed
 * however the host ends.
 */
using System.Diagnostics.CodeAnalysis;

using CalveBex.Logging;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Serilog;

namespace CallControl.CallControlApp;

public abstract class ProgramBase
{
    protected async Task RunHostAsync(string[] args)
    {
        string dir = GetLogsDirectory();
        string commonProgramDataPath = GetProgramDataPath();
        // The configuration is built once here, so the Logging section read for the log manager
        // matches what the host sees.
        IConfigurationRoot configuration = BuildSharedConfiguration(args, commonProgramDataPath);
        LogManagerOptions options = GetLogManagerOptions(configuration);
        LogManager logManager = new(LogFileName);
        logManager.Configure(dir, options);

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        try
        {
            IHost host = Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((_, configurationBuilder) =>
                {
                    // Clearing the default sources makes the host use only the shared
                    // configuration instead of loading its own files and variables a second time.
                    configurationBuilder.Sources.Clear();
                    configurationBuilder.AddConfiguration(configuration);
                })
                .UseSerilog()
                .ConfigureServices((context, services) =>
                {
                    // Common services are added before platform services, so a platform
                    // registration of the same single service wins when resolved.
                    AppHostBuilder.AddCommonServices(services, context.Configuration);
                    AddPlatformServices(services);
                })
                .Build();

            await OnHostBuiltAsync(host);
        }
        finally
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            Serilog.Log.CloseAndFlush();
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Serilog.Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception. IsTerminating={IsTerminating}", e.IsTerminating);
        // Flushes only when the process is about to end, because a non-terminating exception lets
        // logging continue.
        if (e.IsTerminating)
        {
            Serilog.Log.CloseAndFlush();
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Serilog.Log.Error(e.Exception, "Unobserved task exception");
        // Marking the exception observed stops the runtime from escalating it, so it is logged
        // instead.
        e.SetObserved();
    }

    protected virtual string GetAppSettingsPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    }

    private IConfigurationRoot BuildSharedConfiguration(
        string[] args,
        string programDataPath)
    {
        // Later sources override earlier ones: the optional JSON file, then the injected
        // constants, then environment variables, then the command line.
        var builder = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile(GetAppSettingsPath(), optional: true, reloadOnChange: false);

        AppHostBuilder.InjectConstantsConfiguration(builder, programDataPath);

        builder.AddEnvironmentVariables()
            .AddCommandLine(args);

        return builder.Build();
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "LogManagerOptions is a simple POCO with no polymorphic members; trimming is not enabled for this application.")]
    private static LogManagerOptions GetLogManagerOptions(IConfiguration configuration)
    {
        // A missing or empty Logging section falls back to default LogManagerOptions.
        return configuration.GetSection("Logging").Get<LogManagerOptions>()
               ?? new LogManagerOptions();
    }

    protected abstract string GetLogsDirectory();
    protected abstract string GetProgramDataPath();
    protected abstract void AddPlatformServices(IServiceCollection services);
    protected abstract Task OnHostBuiltAsync(IHost host);

    private const string LogFileName = "CallControlApp";
}
