/*
 * Configures the process-wide Serilog logger to write to "<name>.log" in a given directory, and
 * optionally to the console. Configure fills in default options, clamps the size and count limits,
 * builds a pipeline with two thread-id enrichers, and assigns the result to Log.Logger.
 * SystemThreadIdEnricher adds the operating-system thread id to each event through a platform
 * call. Each call to Configure replaces the global logger.
 */
using System;
using System.IO;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Templates;

namespace CalveBex.Logging
{
    public class LogManager
    {
        /// <summary>
        /// ThreadId is supplied by WithThreadId and SystemThreadId by SystemThreadIdEnricher,
        /// padded to 4 and 5 digits.
        /// </summary>
        private const string OutputTemplate = "{UtcDateTime(@t):o}|{ThreadId:D4}|{SystemThreadId:D5}|{@l:u4}| {@m} ({SourceContext})";
        private const int MinimumPositiveValue = 1; // centralizes 1-as-positive checks
        private string m_LogFileName = String.Empty;

        public LogManager(string logFileName)
        {
            m_LogFileName = logFileName;
        }

        // Configures global Serilog with app-level options
        public void Configure(string logsDir,
                              LogManagerOptions? options)
        {
            options ??= new LogManagerOptions(); // apply defaults if none provided
            
            // For example, "app" with logsDir "logs" gives logs/app.log.
            var fileName = m_LogFileName + ".log";
            var filePath = Path.Combine(logsDir, fileName);

            // The exception, if any, goes on its own line after the message line.
            var expressionTemplate = new ExpressionTemplate(
                OutputTemplate + Environment.NewLine + "{@x}");

            // Parse level; default to Debug on failure
            var parsed = Enum.TryParse(options.MinimumLevel, ignoreCase: true, out LogEventLevel level)
                ? level
                : LogEventLevel.Debug;

            // Values below 1 are raised to 1, so a configured 0 or -5 keeps one file.
            int retainedFileCountLimit = Math.Max(MinimumPositiveValue, options.RetainedFileCountLimit);
            // A zero or negative size limit is raised to 1 byte.
            long fileSizeLimitBytes = Math.Max(1L, options.FileSizeLimitBytes);

            // Attach thread id enrichers on the pipeline
            var baseLoggerConfig = new LoggerConfiguration()
                .Enrich.WithThreadId()
                .Enrich.With(new SystemThreadIdEnricher())
                .MinimumLevel.Is(parsed);
			
            var loggerConfig = baseLoggerConfig.WriteTo.File(
                formatter: expressionTemplate,
                path: filePath,
				rollOnFileSizeLimit: options.RollOnFileSizeLimit,
                retainedFileCountLimit: retainedFileCountLimit,
                fileSizeLimitBytes: fileSizeLimitBytes
            );

            if (options.EnableConsole)
            {
                // WriteTo adds the sink to loggerConfig itself, so the returned reference isn't
                // needed.
                _ = loggerConfig.WriteTo.Console(formatter: expressionTemplate);
            }

            Log.Logger = loggerConfig.CreateLogger();
        }
    }

    sealed class SystemThreadIdEnricher : ILogEventEnricher
    {
        /// <summary>
        /// Both platform checks run once per process, not once per event.
        /// </summary>
        private static readonly bool IsWindows =
			RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
		private static readonly bool IsMacOS =
			RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint WindowsGetCurrentThreadId();  // maps to GetCurrentThreadId

        [DllImport("libSystem.B.dylib", EntryPoint = "pthread_threadid_np")]
        private static extern int pthread_threadid_np(IntPtr thread, out ulong threadId);

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var tid = GetCurrentSystemThreadId();
            var prop = propertyFactory.CreateProperty("SystemThreadId", tid);
            // An event that already carries SystemThreadId keeps its existing value.
            logEvent.AddPropertyIfAbsent(prop);
        }

        // Cross-platform id of the calling thread
        private static uint GetCurrentSystemThreadId()
        {
            if (IsWindows)
            {
                return WindowsGetCurrentThreadId();
            }

            if (IsMacOS)
            {
                ulong tid;
                // The status code is discarded, so a failed call goes unreported.
                _ = pthread_threadid_np(IntPtr.Zero, out tid); // IntPtr.Zero = current thread
                // The 64-bit id is cast to uint, keeping only its low 32 bits.
                return (uint)tid;
            }

            // Other platforms: no OS thread id is read; 0 is reported.
            return 0;
        }
    }

}
