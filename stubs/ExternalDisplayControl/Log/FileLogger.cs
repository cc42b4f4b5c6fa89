// Stand-in for the monitor-control kit's logging library (IXVEVO.ExternalControl.Log): FileLogger
// writes one line per entry, at or above its level, to a file in the given folder.
using System;
using System.Diagnostics.Tracing;
using System.IO;

namespace IXVEVO.ExternalControl.Log
{
    public class FileLogger : ILogger
    {
        private readonly string _path;
        private readonly EventLevel _level;
        private readonly object _sync = new object();

        public FileLogger(string folder, string fileName, EventLevel level, bool append)
        {
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, fileName);
            _level = level;
            if (!append)
            {
                File.WriteAllText(_path, string.Empty);
            }
        }

        public void WriteLog(EventLevel level, string message)
        {
            // LogAlways (0) as the logger's level lets every entry through.
            if (_level != EventLevel.LogAlways && level > _level)
            {
                return;
            }
            lock (_sync)
            {
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }

        public void LogException(Exception exception)
        {
            WriteLog(EventLevel.Error, exception.ToString());
        }
    }
}
