/*
 * Pairs a path, empty by default, with an integer log level.
 */
namespace LensControlService.Utilities.DeviceStructures
{
    public sealed class Log
    {
        public string Path { get; set; } = "";
        public int LogLevel { get; set; }
    }
}
