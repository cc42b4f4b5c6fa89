/*
 * Contract for an executor: ProcessAsync takes DfuData and returns an int, and events report
 * per-device progress text and replug notices by request id.
 */
namespace LensControlService.DfuExecution.Executor;

public delegate void ProgressChangedHandler(Guid dfuRequestId, string deviceSerialNumber, string update);

public delegate void ReplugDeviceStateHandler(Guid dfuRequestId);

public interface IExecutor
{
    event ProgressChangedHandler ProgressChanged;
    event ReplugDeviceStateHandler ReplugDeviceState;

    Task<int> ProcessAsync(DfuData dfuData);
}
