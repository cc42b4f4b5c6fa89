/*
 * Turns pairing reports from a kernel driver into .NET events. Start brings up the trace log and
 * the watchdog, registers a Plug and Play callback for Bluetooth radio arrivals and tries to open
 * the control device; each successful open starts one long-running reader that keeps a single
 * DeviceIoControl request pending and waits on a one-thread completion port. The device handle,
 * port and reader task are shared by the starting thread, the radio callback and stop, and change
 * only under deviceLock. Stop unregisters the callback before closing, and closing wakes the
 * reader through the port before the handles are released.
 */
using System.Runtime.InteropServices;
using BluetoothDeviceWatcher.DeviceDetection;
using Microsoft.Extensions.Logging;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

/// <summary>
/// Listens to the HpPair Bluetooth filter driver: it opens the driver's control device (\\.\HpPair, there while a
/// Bluetooth radio is), keeps one overlapped "wait for a pairing" request pending on it through an I/O completion port,
/// and raises <see cref="DeviceInitiatedPairing"/> with each device that the driver reports (its 9-byte payload). It
/// reopens the device when a Bluetooth radio arrives, and runs the driver's trace log and the LowerFilters watchdog
/// while it listens. Windows only.
/// </summary>
public sealed class FilterDriverNotificationListener : IFilterDriverNotificationListener
{
    private const string ControlDevicePath = @"\\.\HpPair";

    // GUID_BTHPORT_DEVICE_INTERFACE: the Bluetooth radios, below which the driver filters.
    private static readonly Guid BluetoothRadioInterface = new("0850302A-B344-4FDA-9BE9-90576B8D46F0");

    // CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_ANY_ACCESS): the driver's first private request.
    private const uint WaitForPairingIoctl = (0x22u << 16) | ((uint)IoCtlFileAccess.FILE_ANY_ACCESS << 14) | (0x800u << 2) | (uint)IoMethodBuffer.METHOD_BUFFERED;

    /// <summary>
    /// Keys that let the reader tell a driver completion (key 1, given when the device is tied to
    /// the port) from the stop packet (key 2, posted by CloseControlDevice).
    /// </summary>
    private const uint ReadCompletionKey = 1;
    private const uint StopCompletionKey = 2;
    /// <summary>
    /// The notification filter is built as 416 zeroed bytes, with that size written as the first
    /// Int32 and the radio class GUID copied starting at byte 16.
    /// </summary>
    private const int CmNotifyFilterSize = 416;
    private const int CmNotifyFilterClassGuidOffset = 16;

    private readonly ILogger<FilterDriverNotificationListener> logger;
    private readonly IInterop interop;
    private readonly IOverlappedWrapper overlappedWrapper;
    private readonly IEtlLogger etlLogger;
    private readonly ILowerFiltersSettingWatchdog lowerFiltersSettingWatchdog;
    /// <summary>
    /// Held in a field for the listener's lifetime so the delegate given to native code as a
    /// callback is not collected while the registration exists.
    /// </summary>
    private readonly Interop.CmNotifyCallback radioCallback;
    /// <summary>
    /// Guards device, completionPort and reader, which the radio callback thread, the start path
    /// and stop all touch.
    /// </summary>
    private readonly Lock deviceLock = new();
    private IntPtr radioNotification;
    private IntPtr device = IntPtr.Zero;
    private IntPtr completionPort = IntPtr.Zero;
    private Task reader = Task.CompletedTask;
    /// <summary>
    /// Incremented atomically for each request so log messages can tell requests apart.
    /// </summary>
    private int requestId;

    public FilterDriverNotificationListener(ILogger<FilterDriverNotificationListener> logger, IInterop interop,
        IOverlappedWrapper overlappedWrapper, IEtlLogger etlLogger, ILowerFiltersSettingWatchdog lowerFiltersSettingWatchdog)
    {
        this.logger = logger;
        this.interop = interop;
        this.overlappedWrapper = overlappedWrapper;
        this.etlLogger = etlLogger;
        this.lowerFiltersSettingWatchdog = lowerFiltersSettingWatchdog;
        radioCallback = OnBluetoothRadioNotification;
    }

    public event Action<DetectedBluetoothDevice>? DeviceInitiatedPairing;

    /// <summary>
    /// Set before the first open and cleared before the radio registration ends; the radio callback
    /// reads it to ignore arrivals after stop.
    /// </summary>
    public bool Started { get; private set; }

    public Task<bool> StartFilterDriverListener()
    {
        // A repeated start does nothing and reports true, whether or not the device is open at
        // that moment.
        if (Started)
        {
            return Task.FromResult(true);
        }

        Started = true;
        etlLogger.Start();
        lowerFiltersSettingWatchdog.Start();
        RegisterForBluetoothRadios();
        // False means the driver could not be opened yet; Started stays true, so a later radio
        // arrival retries the open.
        return Task.FromResult(TryOpenControlDevice());
    }

    public void StopFilterDriverListener(CancellationToken cancellationToken)
    {
        if (!Started)
        {
            return;
        }

        Started = false;
        // Unregistering before the close keeps a radio arrival from reopening the device while it
        // is being torn down.
        if (radioNotification != IntPtr.Zero)
        {
            interop.CallCmUnregisterNotification(radioNotification);
            radioNotification = IntPtr.Zero;
        }

        CloseControlDevice();
        lowerFiltersSettingWatchdog.Stop();
        etlLogger.Stop();
    }

    /// <summary>
    /// Dispose goes through stop, so disposing a listener that is not started does nothing.
    /// </summary>
    public void Dispose() => StopFilterDriverListener(CancellationToken.None);

    private void RegisterForBluetoothRadios()
    {
        // CM_NOTIFY_FILTER for the arrival and removal of one device interface class.
        IntPtr filter = Marshal.AllocHGlobal(CmNotifyFilterSize);
        try
        {
            // Zeroing the whole block first leaves every field not written below at 0.
            Marshal.Copy(new byte[CmNotifyFilterSize], 0, filter, CmNotifyFilterSize);
            Marshal.WriteInt32(filter, CmNotifyFilterSize);
            Marshal.Copy(BluetoothRadioInterface.ToByteArray(), 0, filter + CmNotifyFilterClassGuidOffset, 16);
            var result = interop.CallCmRegisterNotification(filter, IntPtr.Zero, radioCallback, out radioNotification);
            if (result != Interop.Configret.CR_SUCCESS)
            {
                logger.LogWarning("Cannot watch for Bluetooth radios: {Result}", result);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(filter);
        }
    }

    private uint OnBluetoothRadioNotification(IntPtr notify, IntPtr context, Interop.CmNotifyAction action, IntPtr eventData, uint eventDataSize)
    {
        // Removal notifications are ignored; the open device stays until its reader ends or stop
        // closes it.
        if (action == Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL && Started)
        {
            logger.LogInformation("A Bluetooth radio arrived; opening the HpPair driver");
            TryOpenControlDevice();
        }

        return (uint)Win32ErrorCodes.ERROR_SUCCESS;
    }

    private bool TryOpenControlDevice()
    {
        lock (deviceLock)
        {
            // An open device with a running reader is kept, so repeated radio arrivals do not
            // restart the listening; once the reader has ended after a refused or failed request,
            // the next call closes and reopens from scratch.
            if (device != IntPtr.Zero && !reader.IsCompleted)
            {
                return true;
            }

            CloseControlDevice();
            try
            {
                device = interop.CallCreateFile(ControlDevicePath,
                    (ulong)(GenericAccessRights.GENERIC_READ | GenericAccessRights.GENERIC_WRITE),
                    (ulong)(FileDirAccessRights.FILE_SHARE_READ | FileDirAccessRights.FILE_SHARE_WRITE), IntPtr.Zero,
                    (ulong)FileConstants.OPEN_EXISTING, (ulong)FileCreationFlags.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                // CreateFile reports failure as INVALID_HANDLE_VALUE (-1); zero is treated the
                // same, and the field is reset so CloseControlDevice sees no open device.
                if (device == IntPtr.Zero || device == new IntPtr(-1))
                {
                    device = IntPtr.Zero;
                    // The exception carries the error code and is caught just below, turning an
                    // unavailable driver into a logged false.
                    throw new ControlDeviceUnavailable(interop.CallGetLastPInvokeError());
                }

                // One concurrent thread, matching the single reader; completions of requests on
                // this device arrive with ReadCompletionKey.
                completionPort = interop.CallCreateIoCompletionPort(device, IntPtr.Zero, ReadCompletionKey, 1);
                // LongRunning gives the blocking reader its own thread instead of holding a
                // thread-pool thread indefinitely.
                reader = Task.Factory.StartNew(() => ReadNotifications(device, completionPort), TaskCreationOptions.LongRunning);
                logger.LogInformation("Listening to the HpPair driver");
                return true;
            }
            catch (ControlDeviceUnavailable ex)
            {
                logger.LogInformation("The HpPair driver is not available: {Message}", ex.Message);
                return false;
            }
        }
    }

    private void CloseControlDevice()
    {
        lock (deviceLock)
        {
            if (device == IntPtr.Zero)
            {
                return;
            }

            // The stop packet wakes the reader's infinite wait and it returns on that key; waiting
            // up to 5 seconds lets it end, in the usual case, before its device and port handles
            // are closed.
            interop.CallPostQueuedCompletionStatus(completionPort, 0, StopCompletionKey, IntPtr.Zero);
            reader.Wait(TimeSpan.FromSeconds(5));
            interop.CallCloseHandle(device);
            interop.CallCloseHandle(completionPort);
            // Zero marks the listener as closed for TryOpenControlDevice and for later close
            // calls.
            device = IntPtr.Zero;
            completionPort = IntPtr.Zero;
        }
    }

    private unsafe void ReadNotifications(IntPtr controlDevice, IntPtr port)
    {
        // Receives the OVERLAPPED pointer of each dequeued completion; allocated once per reader
        // and freed when the reader returns.
        IntPtr completed = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            while (true)
            {
                // Each request gets a fresh buffer and a new id, so data of a completed request is
                // never overwritten by the next one.
                var request = new DeviceIoControlAsyncResult
                {
                    RequestId = Interlocked.Increment(ref requestId),
                    Buffer = new byte[PayloadProcessor.HpPairNotificationBufferSize],
                };
                // Pack pins request.Buffer while the native I/O may write to it and attaches
                // request as the async result, which Unpack hands back when the request completes.
                NativeOverlapped* overlapped = new Overlapped(0, 0, IntPtr.Zero, request).Pack(null, request.Buffer);
                int returned = 0;
                // A false return with ERROR_IO_PENDING is the normal queued case; any other error
                // ends the reader after freeing the packed overlapped, since no completion will
                // come for that request.
                if (!interop.CallDeviceIoControl(controlDevice, WaitForPairingIoctl, IntPtr.Zero, 0, request.Buffer,
                        (ulong)request.Buffer.Length, ref returned, (IntPtr)overlapped)
                    && interop.CallGetLastPInvokeError() is var error && error != (int)Win32ErrorCodes.ERROR_IO_PENDING)
                {
                    overlappedWrapper.CallFree((IntPtr)overlapped);
                    logger.LogWarning("The HpPair driver refused the pairing request: {Error}", new ControlDeviceUnavailable(error).Message);
                    return;
                }

                // uint.MaxValue is INFINITE, so the reader blocks until a completion or the stop
                // packet arrives.
                bool done = interop.CallGetQueuedCompletionStatus(port, out uint transferred, out uint key, completed, uint.MaxValue);
                if (key == StopCompletionKey)
                {
                    return;
                }

                // The request is identified by the dequeued OVERLAPPED pointer, which is then
                // unpacked for its result and freed.
                IntPtr finished = Marshal.ReadIntPtr(completed);
                var result = (DeviceIoControlAsyncResult)overlappedWrapper.CallUnpack(finished).AsyncResult!;
                overlappedWrapper.CallFree(finished);
                // A false result with a dequeued packet means the request itself failed; the
                // reader ends, and the next radio arrival reopens the device.
                if (!done)
                {
                    logger.LogWarning("The HpPair driver's pairing request {RequestId} failed", result.RequestId);
                    return;
                }

                // Only a completion that filled the whole buffer counts as a pairing report; a
                // shorter one is dropped and a new request is posted.
                if (transferred == PayloadProcessor.HpPairNotificationBufferSize)
                {
                    var detected = new DetectedBluetoothDevice
                    {
                        macAddress = PayloadProcessor.MacAddressFromPayload(result.Buffer),
                        deviceId = PayloadProcessor.DeviceIdFromPayload(result.Buffer),
                        devBtType = PayloadProcessor.DeviceBluetoothTypeFromPayload(result.Buffer),
                    };
                    logger.LogInformation("Device-initiated pairing of {MacAddress} ({DeviceId})", detected.macAddress, detected.deviceId);
                    // Handlers run on the reader thread, and the next request is posted only after
                    // they return, so a slow handler delays the next report.
                    DeviceInitiatedPairing?.Invoke(detected);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(completed);
        }
    }
}
