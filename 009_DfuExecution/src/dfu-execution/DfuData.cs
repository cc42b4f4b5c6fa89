/*
 * Holds everything a single firmware update run needs: the request, device data, status to report,
 * its cancellation, file paths and language id.
 */
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.DfuExecution
{
    public sealed class DfuData
    {
        public bool RecoveryMode { get; set; }
        public ScheduleDfuRequested Request { get; set; } = new ScheduleDfuRequested();
        public DeviceData DeviceData { get; set; } = new DeviceData();
        public DfuStatusChanged StatusChange { get; set; } = new DfuStatusChanged();
        /// <summary>
        /// Each instance starts with its own source, so a run can be cancelled on its own.
        /// </summary>
        public CancellationTokenSource Cancellation { get; set; } = new CancellationTokenSource();
        public string FirmwarePath { get; set; } = "";
        public string ExecutorPath { get; set; } = "";
        public string LanguageId { get; set; } = "";
    }
}
