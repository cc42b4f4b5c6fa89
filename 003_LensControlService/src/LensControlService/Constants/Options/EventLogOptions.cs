/*
 * Event log settings: a source name, a log name and a Serilog minimum level, under the section
 * named by EventLog.
 */
using Serilog.Events;

namespace LensControlService.Utilities.ConfigurationOptions;

public sealed class EventLogOptions
{
    public const string EventLog = "EventLog";
    public string? SourceName { get; set; }
    public string? LogName { get; set; }
    public LogEventLevel MinimumLevel { get; set; }
}
