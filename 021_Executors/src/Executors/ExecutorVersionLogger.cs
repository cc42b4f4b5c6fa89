using System.Collections.Generic;

namespace LensControlService.Executors
{
    /// <summary>
    /// Logs versions of executors and their supported devices at service startup.
    /// </summary>
    public interface IExecutorVersionLogger
    {
        /// <summary>
        /// Takes a read-only list, so the interface exposes no way to change the caller's executor
        /// list.
        /// </summary>
        void LogVersionsInBackground(IReadOnlyList<string> executorFileNames, string executorDirectory, string serviceVersion);
    }
}
