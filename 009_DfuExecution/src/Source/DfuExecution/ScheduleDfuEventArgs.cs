/*
 * Event arguments that hand a requested DFU schedule to handlers as a read-only property.
 */
using System;
using LensControlService.Events;

namespace LensControlService.DfuExecution;

public sealed class ScheduleDfuEventArgs(ScheduleDfuRequested eventData) : EventArgs
{
    public ScheduleDfuRequested ScheduledDfuData { get; } = eventData;
}
