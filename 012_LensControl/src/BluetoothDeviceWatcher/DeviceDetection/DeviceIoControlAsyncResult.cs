/*
 * Implements IAsyncResult with members only this class can set, and adds a caller-set request id
 * and a byte buffer that starts as an empty array.
 */
using System;
using System.Threading;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

#pragma warning disable CA1716
public sealed class DeviceIoControlAsyncResult : IAsyncResult
{
    public bool IsCompleted { get; private set; }

    public WaitHandle AsyncWaitHandle { get; private set; }

    public object AsyncState { get; private set; }

    public bool CompletedSynchronously { get; private set; }

    public int RequestId { get; set; }

    public byte[] Buffer { get; set; } = [];
}
