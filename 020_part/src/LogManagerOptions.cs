using System.Runtime.Versioning;
using Serilog;

namespace CalveBex.Logging
{
    // Simple options type that satisfies IOptions<> / IOptionsSnapshot<> / IOptionsMonitor<>
    public sealed class LogManagerOptions
    {
        /// <summary>
        /// Key of the configuration section that holds these options.
        /// </summary>
        public const string SectionName = "Logging";

        // Defaults (low allocation; property initializers)
        public const string DefaultMinimumLevel = "Debug";
        public const bool   DefaultEnableConsole = false;
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes per file.
        /// </summary>
        public const long   DefaultFileSizeLimitBytes = 10L * 1024 * 1024; // 10 MB
        public const bool   DefaultRollOnFileSizeLimit = true;
        /// <summary>
        /// LogManager raises zero or negative values here, and in FileSizeLimitBytes, to 1.
        /// </summary>
        public const int    DefaultRetainedFileCountLimit = 10;
        // Log level for file/console (Verbose|Debug|Information|Warning|Error|Fatal)
        public string MinimumLevel { get; init; } = DefaultMinimumLevel;
        // Enable logging to console
        public bool EnableConsole { get; init; } = DefaultEnableConsole;
        // Size limit for log files (bytes)
        public long FileSizeLimitBytes { get; init; } = DefaultFileSizeLimitBytes;
        // Roll over to new files when size limit reached
        public bool RollOnFileSizeLimit { get; init; } = DefaultRollOnFileSizeLimit;
        // Number of retained log files
        public int RetainedFileCountLimit { get; init; } = DefaultRetainedFileCountLimit;
    }
}
