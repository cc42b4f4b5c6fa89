/*
 * Tracks the connected external displays in a dictionary keyed by serial number and reports their
 * changes to listeners through EventHandler as callback events. The constructor starts the display
 * controls and their message thread, the firmware update and camera handlers and a foreground
 * watcher thread, then enumerates displays and builds a display object for each supported one.
 * Device change notifications send detach events at once and are queued in a deferred handler.
 * After the configured delay the set is enumerated again: missing displays are disposed, new ones
 * are added and attach events go out. A reader/writer lock guards the dictionary: writers change
 * its contents, and readers look up displays and raise events.
 */
using DisplayManagerCore.DisplayCamera;
using DisplayManagerCore.Defines;
using DisplayManagerCore.FirmwareUpdate;
using DisplayControl = IXVEVO.ExternalDisplayControl.DisplayControlsV2;
using IXVEVO.ExternalDisplayControl.Interfaces;
using IXVEVO.ExternalDisplayControl.Model;
using IXVEVO.ExternalDisplayControl.Utilities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static IXVEVO.ExternalDisplayControl.Utilities.EventWindowHandler;
using IXVEVO.ExternalDisplayControl.Enumerations;
using System.Linq;

namespace DisplayManagerCore
{
    public class DisplayManager : IDisplayManager, IDisposable
    {
        /// <summary>
        /// Guards _displays. Initialization, re-enumeration, refresh and disposal take the write
        /// lock; lookups, setting calls and attach/detach broadcasts take the read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock;

        /// <summary>
        /// Keyed by monitor serial number, so each serial appears at most once. The same dictionary
        /// is also given to the firmware update handler in SetupFirmwareUpdateHandler.
        /// </summary>
        protected readonly Dictionary<string, IDisplay> _displays;
        protected IDisplayControlsV2 _displayControls;
        private Thread? _appThread;
        private Thread? _foregroundWatcherThread;
        private TalneRelForegroundMonitor? _foregroundMonitor;
        /// <summary>
        /// Created on the message thread, not by the constructor; TearDownDisplayControls waits for
        /// it to become non-null before asking that thread's message loop to exit.
        /// </summary>
        private EventWindowReceiver _eventWindowReceiver;

        private bool disposed = false;

        protected IFirmwareUpdateHandler _firmwareUpdateHandler;
        protected IDisplayCamerasHandler _camerasHandler;

        #region Events
        public event Action<CallbackEvent>? EventHandler;
        #endregion // Events

        /// <summary>
        /// Used in three ways: as the deferral given to the deferred handler, as the age threshold
        /// in IsDeviceChangeEventReadyForProcess, and as the settings wait and final wait in
        /// RefreshDisplays.
        /// </summary>
        private readonly int _stateEventProcessingDelay;
        private const int _defaultStateEventProcessingDelay = 5000;
        /// <summary>
        /// Receives queued device change events and hands them to ProcessDeviceChangeEvent once
        /// IsDeviceChangeEventReadyForProcess reports them old enough; OnDeviceChanged also removes
        /// or looks up pending events in it.
        /// </summary>
        private readonly DeferredEventHandler<DeviceStateChangeEvent> _displayEventHandler;

        /// <summary>
        /// Cancelled first in Dispose so that retry waits in IsDisplayReady end early; its token is
        /// also passed to the deferred handler.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        
        /// <summary>
        /// Builds a new DisplayControlsV2 and uses the default 5000 ms deferral.
        /// </summary>
        public DisplayManager()
            : this(new DisplayControl(), null)
        { }


        /// <summary>
        /// With 2 tries and 500 ms per wait, a display that never becomes ready adds up to 1000 ms
        /// of waiting to each enumeration.
        /// </summary>
        private readonly int _maxRetryCount = 2;
        private readonly int _retryDelayMs = 500;


        /// <summary>
        /// A null delay selects the 5000 ms default. Exceptions from Setup or Initialize are logged
        /// and not rethrown, so a constructed manager may be partly set up or hold no displays; if
        /// Setup throws, Initialize does not run.
        /// </summary>
        public DisplayManager(IDisplayControlsV2 displayControls, int? stateEventProcessingDelay)
        {
            _stateEventProcessingDelay = stateEventProcessingDelay ?? _defaultStateEventProcessingDelay;
            _displayEventHandler = new DeferredEventHandler<DeviceStateChangeEvent>(
                _stateEventProcessingDelay, IsDeviceChangeEventReadyForProcess, ProcessDeviceChangeEvent, _cancellationTokenSource.Token);

            _lock = new ReaderWriterLockSlim();
            _displays = new Dictionary<string, IDisplay>();
            _displayControls = displayControls ?? throw new ArgumentNullException(nameof(displayControls), "Display controls cannot be null.");
            try
            {
                Setup();
                Initialize();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception during DisplayManager initialization: {ex.Message}");
            }
        }


        /// <summary>
        /// Takes the write lock after cancelling, so the cleanup waits for readers and writers
        /// already inside. The displays and helpers are torn down under that lock. The handler,
        /// lock and token source are disposed after it is released. The disposed flag turns every
        /// later call into a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Log.Information("Disposing DisplayManager...");

                    // Cancel any pending tasks first
                    _cancellationTokenSource.Cancel();

                    // Wait for all operations to complete before disposing lock
                    using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Write))
                    {
                        RemoveAllDisplays();
                        TearDown();
                    }

                    _displayEventHandler.Dispose();
                    // Disposed only after the using scope has released it, because disposing a
                    // ReaderWriterLockSlim that is still held throws.
                    _lock.Dispose();
                    _cancellationTokenSource.Dispose();
                    Log.Information("DisplayManager disposed.");
                }
                // Set even when disposing is false, so managed cleanup runs at most once.
                disposed = true;
            }
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Framework methods (IDisplayManager)
        /// <summary>
        /// Runs once from the constructor under the write lock. It returns false when enumeration
        /// yields null or an empty list, which leaves the dictionary empty. For a duplicate serial
        /// the first display seen is kept. Unsupported manufacturers are skipped because
        /// CreateDisplay returns null for them. No attach events are raised here; Init raises them.
        /// </summary>
        private bool Initialize()
        {
            Log.Information("DisplayManager initializing...");

            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Write))
            {
                // Fill in all displays details
                List<MonitorInfo>? displays = EnumerateDisplays();
                if (displays == null || displays.Count == 0)
                {
                    Log.Information("No displays found during initialization.");
                    return false;
                }

                foreach (MonitorInfo info in displays)
                {
                    if (_displays.ContainsKey(info.SerialNumber))
                    {
                        Log.Warning($"Duplicate display with serial number {info.SerialNumber} found during initialization. Skipping.");
                        continue;
                    }
                    IDisplay? display = CreateDisplay(info);
                    if (display == null)
                    {
                        Log.Warning($"Display {info.SerialNumber} is not supported.");
                        continue;
                    }
                    _displays.Add(info.SerialNumber, display);
                }
            }
            Log.Information("DisplayManager initialization done.");

            return true;
        }

        /// <summary>
        /// Raises EVENT_ATTACHED for every display known at that moment on a thread-pool task and
        /// returns without waiting. The read lock keeps the dictionary fixed while the events go
        /// out.
        /// </summary>
        public void Init()
        {
            // Moved to a thread to avoid blocking the constructor
            Task.Run(() =>
            {
                using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
                {
                    AttachAllDisplays();
                }
            });
        }

        /// <summary>
        /// Returns the whole list from GetDisplaysWithDetails. That list includes displays from
        /// unsupported manufacturers, which skip the VCP detail fill and readiness check, and
        /// displays that never became ready. Null means either no data or an exception, and callers
        /// treat it as nothing to process. The log splits the elapsed time into the initial query
        /// and the per-display detail pass.
        /// </summary>
        private List<MonitorInfo>? EnumerateDisplays()
        {
            try
            {
                var start = DateTime.Now;
                var displays = _displayControls.GetDisplaysWithDetails();
                if (displays == null)
                {
                    Log.Warning("No display information returned from GetDisplaysWithDetails().");
                    return null;
                }

                var firstStepTime = DateTime.Now;
                foreach (var display in displays)
                {
                    if (!DisplayVendorIdDefines.IsManufacturerSupported(display.Manufacturer))
                    {
                        Log.Warning($"Manufacturer {display.Manufacturer} is not supported for display {display.SerialNumber}.");
                        continue;
                    }

                    _displayControls.FillVCPBasedDetails(display.SerialNumber);

                    // check if _displayControls is ready to read VCP features for the specific display with retries
                    if (!IsDisplayReady(display.SerialNumber, _maxRetryCount))
                    {
                        Log.Warning($"Display {display.SerialNumber} is not ready after retries. Skipping further details fetch.");
                    }
                }
                var end = DateTime.Now;
                Log.Information($"Enumerated {displays.Count} displays in {(end - start).TotalMilliseconds} ms ({(firstStepTime - start).TotalMilliseconds} + {(end - firstStepTime).TotalMilliseconds})");
                return displays;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in EnumerateDisplays: {ex.Message}");
                return null;
            }

        }

        /// <summary>
        /// Polls up to retryCount times and waits _retryDelayMs after each failed poll, including
        /// the last one. The wait uses the token's wait handle, so cancellation wakes it at once.
        /// With retryCount 2: the poll fails, it waits 500 ms, the poll fails again, it waits 500
        /// ms and returns false. It returns true on the first successful poll. A retryCount of 0
        /// returns false without polling.
        /// </summary>
        private bool IsDisplayReady(string serialNumber, int retryCount)
        {
            for (int i = 0; i < retryCount; i++)
            {
                if (_displayControls.IsDisplayReady(serialNumber))
                {
                    Log.Information($"Display {serialNumber} is ready.");
                    return true;
                }
                else
                {
                    Log.Information($"Display {serialNumber} not ready. Retrying {i + 1}/{retryCount}...");
                    _cancellationTokenSource.Token.WaitHandle.WaitOne(_retryDelayMs);
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        break;
                    }
                }

            }
            return false;
        }
        #endregion // Framework methods (IDisplayManager)

        /// <summary>
        /// Display controls are set up first because the firmware update monitor and the camera
        /// handler are given _displayControls. TearDown runs the same steps in reverse order.
        /// </summary>
        private void Setup()
        {
            SetupDisplayControls();
            SetupFirmwareUpdateHandler();
            SetupCamerasHandler();
            SetupForegroundWatcher();
        }

        private void TearDown()
        {
            TearDownForegroundWatcher();
            TearDownCamerasHandler();
            TearDownFirmwareUpdateHandler();
            TearDownDisplayControls();
        }

        /// <summary>
        /// The monitor's Run method gets its own STA thread, marked as background so it does not
        /// keep the process alive at exit.
        /// </summary>
        protected virtual void SetupForegroundWatcher()
        {
            // create STA thread
            _foregroundMonitor = new TalneRelForegroundMonitor();
            _foregroundWatcherThread = new Thread(_foregroundMonitor.Run)
            {
                Name = "ForegroundWatcher",
                IsBackground = true
            };
            _foregroundWatcherThread.SetApartmentState(ApartmentState.STA);
            _foregroundWatcherThread.Start();

            Log.Information("ForegroundWatcher thread started.");
        }
        /// <summary>
        /// Disposes the monitor, then waits at most 3 s for its thread. A thread still running
        /// after that is only logged, and both references are cleared anyway.
        /// </summary>
        protected virtual void TearDownForegroundWatcher()
        {
            Log.Information("Tearing down ForegroundWatcher...");

            _foregroundMonitor?.Dispose();

            // wait for thread to exit gracefully
            if (_foregroundWatcherThread?.IsAlive == true)
            {
                if (!_foregroundWatcherThread.Join(TimeSpan.FromSeconds(3)))
                {
                    Log.Warning("ForegroundWatcher thread did not stop within timeout.");
                }
            }

            _foregroundMonitor = null;
            _foregroundWatcherThread = null;
        }


        /// <summary>
        /// Initializes the controls, then starts a background thread whose WinForms message loop
        /// runs on the EventWindowReceiver until ExitThread is called. The DeviceChanged and
        /// DisplayModeChanged handlers are subscribed before that thread starts.
        /// </summary>
        protected virtual void SetupDisplayControls()
        {
            Log.Information("Setting up DisplayControls...");
            
            _displayControls.Initialize("DisplayManager");

            // Initialize message receiving thread
            _appThread = new Thread(() =>
            {
                Log.Information("Thread name: " + Thread.CurrentThread.Name + " started. DisplayControls event handling.");
                _eventWindowReceiver = new EventWindowReceiver();
                System.Windows.Forms.Application.Run(_eventWindowReceiver);
                Log.Information("Thread name: " + Thread.CurrentThread.Name + " ended.");
            })
            {
                Name = "MessageEvents",
                IsBackground = true
            };

            _displayControls.WindowHandler.DeviceChanged += new DeviceChangeNotification(OnDeviceChanged);
            _displayControls.WindowHandler.DisplayModeChanged += new DisplayModeChangeNotification(OnDisplayModeChanged);
            _appThread.Start();
        }

        /// <summary>
        /// Unsubscribes the handlers, stops the message loop, joins its thread with no timeout and
        /// then deinitializes the controls.
        /// </summary>
        protected virtual void TearDownDisplayControls()
        {
            if (_displayControls == null)
            {
                Log.Warning("DisplayControls isn't setup.");
                return;
            }
            Log.Information("Tearing down DisplayControls...");
            // Removing a newly built delegate works because delegate removal matches on target and
            // method, not on instance.
            _displayControls.WindowHandler.DeviceChanged -= new DeviceChangeNotification(OnDeviceChanged);
            _displayControls.WindowHandler.DisplayModeChanged -= new DisplayModeChangeNotification(OnDisplayModeChanged);
            // The message thread makes the receiver: wait for it, or a Dispose right after construction waits for that thread for ever.
            SpinWait.SpinUntil(() => _eventWindowReceiver != null || _appThread?.IsAlive != true);
            _eventWindowReceiver?.ExitThread();
            if (_appThread != null && _appThread.IsAlive)
            {
                _appThread.Join();
            }
            _displayControls?.DeInitialize();
        }

        /// <summary>
        /// The handler's UpdateCallback drives HandleFirmwareUpdateEvent. The static monitor
        /// reports available updates through OnFirmwareUpdateAvailable.
        /// </summary>
        protected virtual void SetupFirmwareUpdateHandler()
        {
            Log.Information("Setting up FirmwareUpdateHandler...");
            _firmwareUpdateHandler = new FirmwareUpdateHandler(_displays);
            _firmwareUpdateHandler.UpdateCallback += HandleFirmwareUpdateEvent;
            FirmwareUpdateMonitor.Initialize(_displayControls, OnFirmwareUpdateAvailable);
        }

        protected virtual void TearDownFirmwareUpdateHandler()
        {
            Log.Information("Tearing down FirmwareUpdateHandler...");

            if (_firmwareUpdateHandler != null)
            {
                _firmwareUpdateHandler.UpdateCallback -= HandleFirmwareUpdateEvent;
                _firmwareUpdateHandler.Dispose();
            }
            // The static monitor is disposed even when no handler was ever created.
            FirmwareUpdateMonitor.Dispose();
        }
        protected virtual void SetupCamerasHandler()
        {
            Log.Information("Setting up CamerasHandler...");
            _camerasHandler = new DisplayCamerasHandler(_displayControls);
        }

        protected virtual void TearDownCamerasHandler()
        {
            Log.Information("Tearing down CamerasHandler...");
            _camerasHandler?.Dispose();
            _camerasHandler = null;
        }
        #region Display helpers

        /// <summary>
        /// Returns null for unsupported manufacturers, and callers log and skip those. Each display
        /// gets every FeatureName value as its feature list. Its FeatureUpdateEvent is routed to
        /// OnFeatureValueUpdate so that setting changes reach listeners.
        /// </summary>
        protected IDisplay? CreateDisplay(MonitorInfo info)
        {
            // Check if the display manufacturer is supported
            if (!DisplayVendorIdDefines.IsManufacturerSupported(info.Manufacturer))
            {
                Log.Warning($"Manufacturer {info.Manufacturer} is not supported for display {info.SerialNumber}.");
                return null;
            }

            return new Display(info, _displayControls, _camerasHandler, Enum.GetValues(typeof(FeatureName)).Cast<FeatureName>().ToList())
            {
                FeatureUpdateEvent = OnFeatureValueUpdate
            };
        }

        #endregion // Display helpers

        #region Display managment API

        /// <summary>
        /// Builds a fresh list of CreateInfo snapshots under the read lock. With no displays it
        /// returns an empty list, not null.
        /// </summary>
        public List<DisplayInfo> GetDisplays()
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                var displaysInfo = new List<DisplayInfo>();
                foreach (var display in _displays)
                {
                    displaysInfo.Add(display.Value.CreateInfo());
                }
                return displaysInfo;
            }
        }


        /// <summary>
        /// Adds at most one display per call: the first enumerated serial not yet tracked whose
        /// manufacturer is supported, and returns that serial. Unsupported new serials are skipped
        /// and tried again on the next call. It returns null when nothing was added, for null or
        /// empty input, or on an exception.
        /// </summary>
        private string? GetNewDisplay(List<MonitorInfo> displaysInfos)
        {
            if (displaysInfos == null || displaysInfos.Count == 0)
            {
                Log.Warning("No display information passed into GetNewDisplay.");
                return null;
            }
            try
            {
                string? newDisplay = null;
                foreach (var info in displaysInfos)
                {
                    if (!_displays.ContainsKey(info.SerialNumber))
                    {
                        IDisplay? newDisplayObj = CreateDisplay(info);
                        if (newDisplayObj == null)
                        {
                            Log.Warning($"Display {info.SerialNumber} is not supported.");
                            continue;
                        }
                        _displays.Add(info.SerialNumber, newDisplayObj);
                        Log.Information($"New Display added: {info.SerialNumber}");
                        // only return first new display for now
                        newDisplay = info.SerialNumber;
                        break;
                    }
                }
                return newDisplay;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in GetNewDisplay: {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Disposes and removes the first tracked display whose serial is missing from
        /// displaysInfos and returns that serial, or null when none is missing. The break right
        /// after Remove ends the walk over the dictionary it just changed. An empty list removes
        /// displays one per call until the dictionary is empty.
        /// </summary>
        private string? GetRemovedDisplay(List<MonitorInfo>? displaysInfos)
        {
            if (displaysInfos == null)
            {
                Log.Warning("Null display information passed into GetRemovedDisplay.");
                return null;
            }

            try
            {
                string? removedDisplay = null;
                foreach (var display in _displays)
                {
                    if (!displaysInfos.Any(d => d.SerialNumber == display.Key))
                    {
                        removedDisplay = display.Key;
                        display.Value.Dispose();
                        _displays.Remove(display.Key);
                        Log.Information($"Display {removedDisplay} removed.");
                        // only return first removed display for now
                        break;
                    }
                }
                return removedDisplay;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in GetRemovedDisplay: {ex.Message}");
                return null;
            }
        }

        #endregion // Display managment API

        #region Display setting API

        /// <summary>
        /// Null when the serial is unknown; otherwise the display's own result is returned.
        /// </summary>
        public List<DisplaySetting>? GetDisplaySettings(string serialNumber)
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.TryGetValue(serialNumber, out IDisplay? display))
                    return null;
                return display.GetSettings();
            }
        }

        public DisplaySetting? GetDisplaySetting(string serialNumber, string name)
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.TryGetValue(serialNumber, out IDisplay? display))
                    return null;
                return display.GetSetting(name);
            }
        }
        /// <summary>
        /// Takes only the read lock because the dictionary is not changed. Returns false and logs
        /// when the serial is unknown or the display rejects the value.
        /// </summary>
        public bool SetDisplaySetting(string serialNumber, string name, object value)
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.TryGetValue(serialNumber, out IDisplay? display))
                {
                    Log.Error($"No display found with serial number '{serialNumber}'.");
                    return false;
                }

                if (!display.SetSetting(name, value))
                {
                    Log.Error($"Failed to set display setting '{name}' with value '{value}' for display '{serialNumber}'.");
                    return false;
                }

                Log.Information($"Display setting '{name}' set to '{value}' for display '{serialNumber}'.");
                return true;
            }
        }

        #endregion Display setting API

        #region Events


        /// <summary>
        /// Raises EVENT_DETACHED for each tracked display. Its callers hold either the read or the
        /// write lock, so the dictionary stays fixed during the loop.
        /// </summary>
        private void DetachAllDisplays()
        {
            foreach (var displayEntry in _displays)
            {
                EventHandler?.Invoke(new CallbackEvent
                {
                    Command = CallBackCommand.EVENT_DETACHED,
                    DeviceId = displayEntry.Key
                });
            }
        }
        /// <summary>
        /// Raises EVENT_ATTACHED with a fresh CreateInfo for each tracked display, not just the
        /// newly added ones. Its callers hold a lock for the same reason.
        /// </summary>
        private void AttachAllDisplays()
        {
            foreach (var displayEntry in _displays)
            {
                EventHandler?.Invoke(new CallbackEvent
                {
                    Command = CallBackCommand.EVENT_ATTACHED,
                    DeviceId = displayEntry.Key,
                    DisplayInfo = displayEntry.Value.CreateInfo()
                });
            }
        }



        /// <summary>
        /// Removals run before additions, and each helper handles one display per call until it
        /// reports none. Example: with {A, B} tracked and {B, C} enumerated, the first loop removes
        /// A and stops, the second adds C and stops, which leaves {B, C}.
        /// </summary>
        private void ProcessDisplayUpdates(List<MonitorInfo> monitorInfos)
        {
            while (true)
            {
                var removedDisplay = GetRemovedDisplay(monitorInfos);
                if (string.IsNullOrEmpty(removedDisplay))
                {
                    Log.Information("No more display to remove.");
                    break;
                }
                Log.Information($"Display removed: {removedDisplay}");
            }

            while (true)
            {
                var newDisplay = GetNewDisplay(monitorInfos);
                if (newDisplay == null)
                {
                    Log.Information("No more new display found.");
                    break;
                }
                Log.Information($"New display added: {newDisplay}");
            }
        }
        /// <summary>
        /// Called when the deferred handler releases an event. For a display event it enumerates
        /// again under the write lock with OSD sync callbacks disabled. The finally block
        /// re-enables them and sends attach events for every tracked display, even when enumeration
        /// returned null. Any other device type only refreshes the camera list. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        public void ProcessDeviceChangeEvent(DeviceStateChangeEvent displayEvent)
        {
            try
            {
                Log.Information($"Processing change event for {displayEvent.Type}");

                if (displayEvent.Type == DeviceType.Display)
                {
                    using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Write))
                    {
                        // Disable all callbacks before a display change
                        OSDSyncManager.DisableAll();
                        try
                        {
                            var monitorInfos = EnumerateDisplays();
                            if (monitorInfos == null)
                            {
                                Log.Warning("No display information returned from EnumerateDisplays after device change event.");
                                return;
                            }

                            ProcessDisplayUpdates(monitorInfos);
                        }
                        finally
                        {
                            // Enable all callbacks after the display change
                            OSDSyncManager.EnableAll();
                            AttachAllDisplays();
                        }
                    }
                }
                else
                {
                    // Other devices (e.g. cameras) that trigger WM_DEVICECHANGE
                    _camerasHandler?.RefreshCamerasList();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in ProcessDeviceChangeEvent: {ex.Message}");
            }
        }

        /// <summary>
        /// True once the event is at least the configured delay old. With 5000 ms, an event stamped
        /// 4900 ms ago keeps waiting and one stamped 5000 ms ago is processed.
        /// </summary>
        public bool IsDeviceChangeEventReadyForProcess(DeviceStateChangeEvent displayEvent, DateTime eventTime)
        {
            return ((DateTime.Now - eventTime).TotalMilliseconds >= _stateEventProcessingDelay);
        }


        /// <summary>
        /// Ignores every notification while a firmware update is running. A display connect drops a
        /// queued display disconnect. A display disconnect is dropped without further action when a
        /// connect is already queued. Otherwise listeners get detach events at once and the event
        /// is queued, so the next enumeration waits until the notifications have settled for the
        /// configured delay.
        /// </summary>
        public void OnDeviceChanged(DeviceType deviceType, ConnectionStatus connectionStatus)
        {
            Log.Information($"Device change detected: {deviceType} - {connectionStatus}");

            // Disconnect event is triggered at firmware update started and finished
            // Ignore it if firmware update is in progress
            if (_firmwareUpdateHandler?.IsFirmwareUpdateInProgress() == true)
            {
                Log.Information("Ignoring device change event as firmware update is in progress.");
                return;
            }

            ConnectionStatus connectStatus = connectionStatus;

            if (deviceType == DeviceType.Display)
            {
                if (connectionStatus == ConnectionStatus.Connected)
                {
                    _displayEventHandler.RemoveEvent(new DeviceStateChangeEvent(deviceType, ConnectionStatus.Disconnected));
                }
                else // disconnect
                {
                    var pendingEvent = new DeviceStateChangeEvent(deviceType, ConnectionStatus.Connected);
                    if (_displayEventHandler.HasEvent(pendingEvent))
                    {
                        Log.Information($"Ignoring disconnect event for {deviceType} as a connect event is already pending.");
                        return;
                    }
                }

                // inform all listners that the display is not available at this time
                using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
                {
                    DetachAllDisplays();
                }
            }
            else if (deviceType == DeviceType.Camera)
            {
                // To workaround a bug in DisplayMonitorControl and keep consistent with existing apps - convert all camera events into connect events.
                connectStatus = ConnectionStatus.Connected;
            }

            // post the event to be processed once all notifications are received
            _displayEventHandler.AddEvent(new DeviceStateChangeEvent(deviceType, connectStatus));
        }

        /// <summary>
        /// Forwards one display's setting change to listeners as EVENT_SETTING_UPDATE; no lock is
        /// taken.
        /// </summary>
        public void OnFeatureValueUpdate(string serialNumber, DisplaySetting setting)
        {
            var eventArgs = new CallbackEvent
            {
                Command = CallBackCommand.EVENT_SETTING_UPDATE,
                DeviceId = serialNumber,
                DisplaySetting = setting
            };

            EventHandler?.Invoke(eventArgs);
        }

        #endregion // Events

        /// <summary>
        /// Disposes every display before clearing the dictionary. Callers hold the write lock.
        /// </summary>
        private void RemoveAllDisplays()
        {
            foreach (var display in _displays.Values)
            {
                display.Dispose();
            }
            _displays.Clear();
            Log.Information("Removed all displays.");
        }
        /// <summary>
        /// Under the write lock it sends detach events, disposes all displays, rebuilds the set
        /// from a new enumeration, refreshes the camera list and sends attach events. When waiting
        /// is enabled, it passes the delay to each display's WaitForGetSettingsRequest and then
        /// blocks for one more delay; with the default, that final block alone takes 5000 ms. It
        /// returns true in every case.
        /// </summary>
        public bool RefreshDisplays(bool shouldWaitForGetSettings = true)
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Write))
            {
                Log.Information("Sending detach events for all displays");
                DetachAllDisplays();
                RemoveAllDisplays();
                // The dictionary has just been cleared, so every enumerated supported display is
                // added as new. A null enumeration leaves the set empty, because both helpers
                // treat null as nothing to do.
                ProcessDisplayUpdates(EnumerateDisplays());
                _camerasHandler?.RefreshCamerasList();
                Log.Information("Sending attach events for all enumerated displays");
                AttachAllDisplays();
            }

            if (shouldWaitForGetSettings) // should not be true if it's running on main thread on DisplayManagerBasic
            {
                // Wait for all displays to finish getting their settings
                using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
                {
                    foreach (var display in _displays.Values)
                    {
                        display.WaitForGetSettingsRequest(_stateEventProcessingDelay);
                    }
                }

                Task.Delay(_stateEventProcessingDelay).Wait();
            }

            return true;
        }

        #region Firmware Update API

        /// <summary>
        /// Handles firmware update event callback - to be called by the firmware update executor to notify firmware update starting and completion
        /// </summary>
        /// <param name="serialNumber">display serial nubmer</param>
        /// <param name="firmwareUpdateStarted">true if firmware update is starting, false if updaet is completed</param>
        /// <param name="status">only valid if firmwareUpdateStarted is false; true if firmware update is successful, false if canceled or failed</param>
        public void HandleFirmwareUpdateEvent(string serialNumber, bool firmwareUpdateStarted, bool status)
        {
            // Events for an unknown serial are logged and dropped.
            if (!_displays.ContainsKey(serialNumber))
            {
                Log.Error($"No display found with serial number '{serialNumber}'.");
                return;
            }

            // On start, OSD sync callbacks and the firmware update monitor are paused before
            // listeners are told. On completion, the display list is rebuilt, waiting for
            // settings, before listeners get the result, and only after that are callbacks and
            // monitoring resumed.
            if (firmwareUpdateStarted)
            {
                //Disable all callbacks before display firmware update
                OSDSyncManager.DisableAll();
                FirmwareUpdateMonitor.Disable();

                EventHandler?.Invoke(new CallbackEvent
                {
                    Command = CallBackCommand.EVENT_FIRMWARE_UPDATE_STARTED,
                    DeviceId = serialNumber
                });
            }
            else
            {
                // A display may disconnect during a firmware upgrade - refresh the list
                _ = RefreshDisplays();

                EventHandler?.Invoke(new CallbackEvent
                {
                    Command = CallBackCommand.EVENT_FIRMWARE_UPDATE_COMPLETED,
                    DeviceId = serialNumber,
                    Success = status,
                });

                OSDSyncManager.EnableAll();
                FirmwareUpdateMonitor.Enable();
            }

        }


        /// <summary>
        /// Passes the monitor's report on to listeners as EVENT_FIRMWARE_UPDATE_AVAILABLE.
        /// </summary>
        public void OnFirmwareUpdateAvailable(string serialNumber, string version)
        {
            Log.Information($"Firmware update available for display {serialNumber}: {version}");
            EventHandler?.Invoke(new CallbackEvent
            {
                Command = CallBackCommand.EVENT_FIRMWARE_UPDATE_AVAILABLE,
                DeviceId = serialNumber,
                FirmwareVersion = version,
            });
        }
        private void OnDisplayModeChanged()
        {
            Log.Information("Display mode changed");
        }

        /// <summary>
        /// Sets firmwareVersion to empty first so the out value is defined when the serial is
        /// unknown; otherwise the monitor decides the result.
        /// </summary>
        public bool CheckFirmwareUpdateAvailability(string serialNumber, out string firmwareVersion)
        {
            firmwareVersion = string.Empty;
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.ContainsKey(serialNumber))
                {
                    Log.Error($"No display found with serial number '{serialNumber}'.");
                    return false;
                }
                return FirmwareUpdateMonitor.IsFirmwareUpdateAvailable(serialNumber, out firmwareVersion);
            }
        }
        /// <summary>
        /// Returns false for an unknown serial or when the handler reports a failed update.
        /// </summary>
        public bool ExecuteFirmwareUpdate(string serialNumber)
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.ContainsKey(serialNumber))
                {
                    Log.Error($"No display found with serial number '{serialNumber}'.");
                    return false;
                }
                if (!_firmwareUpdateHandler.ExecuteFirmwareUpdate(_displayControls, serialNumber))
                {
                    Log.Error($"Firmware update failed for display '{serialNumber}'.");
                    return false;
                }
            }
            return true;
        }


        #endregion
    }
}
