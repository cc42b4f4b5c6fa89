using DisplayManagerCore.Defines;
using DisplayManagerCore.DisplayCamera;
using DisplayManagerCore.Features;
using Serilog;

namespace DisplayManagerCore
{
    /// <summary>
    /// Keeps the features of the displays and cameras in step with changes made outside this library, above
    /// all on the monitor's own on-screen menu (OSD): it polls the features of every registered device and
    /// reports each value that changed through <see cref="IFeatureSyncDevice.FeatureValueChanged"/>.
    /// </summary>
    public static class OSDSyncManager
    {
        private const int PollIntervalMs = 2000;

        /// <summary>
        /// Features that are not polled: actions, values that only this library or the system changes, and
        /// values that never change.
        /// </summary>
        private static readonly HashSet<object> ExcludedFeatures = new()
        {
            FeatureName.NewControlValue,
            FeatureName.FactoryReset,
            FeatureName.CamerasList,
            FeatureName.PowerScheduler,
            FeatureName.SchedulerEnable,
            FeatureName.ResolutionAndRefreshRate,
            FeatureName.ResolutionAndRefreshRateCloud,
            FeatureName.HardwareRevision,
            FeatureName.MacAddress,
            CameraFeatureName.CameraReset,
        };

        private static readonly object _lock = new();
        private static readonly Dictionary<string, IFeatureSyncDevice> _devices = new();
        private static Timer? _timer;
        private static volatile bool _enabled = true;
        private static int _polling;

        /// <summary>
        /// Starts polling a device.
        /// </summary>
        public static void AddDevice(IFeatureSyncDevice device)
        {
            lock (_lock)
            {
                _devices[device.GetDeviceId()] = device;
                _timer ??= new Timer(_ => Poll(), null, PollIntervalMs, PollIntervalMs);
            }
        }

        /// <summary>
        /// Stops polling a device.
        /// </summary>
        public static void RemoveDevice(string deviceId)
        {
            lock (_lock)
            {
                _devices.Remove(deviceId);
                if (_devices.Count == 0)
                {
                    _timer?.Dispose();
                    _timer = null;
                }
            }
        }

        /// <summary>
        /// Pauses polling, e.g. while displays come and go or a firmware update runs.
        /// </summary>
        public static void DisableAll()
        {
            _enabled = false;
        }

        public static void EnableAll()
        {
            _enabled = true;
        }

        /// <summary>
        /// Polls one device now, e.g. after a reset changed all its values.
        /// </summary>
        public static void SyncNow(string deviceId)
        {
            IFeatureSyncDevice? device;
            lock (_lock)
            {
                _devices.TryGetValue(deviceId, out device);
            }
            if (device != null)
            {
                Sync(device);
            }
        }

        /// <summary>
        /// Reads again the features that are not polled and reports their values.
        /// </summary>
        public static void RefreshExcludedFeatures(IFeatureDevice device, Action<string, DisplaySetting>? updateNotification)
        {
            foreach (var feature in ExcludedFeatures)
            {
                var featureDefinition = device.GetFeatureDefinition(feature);
                if (featureDefinition == null || !featureDefinition.GetFeatureValueFromDisplay(out var value) || !featureDefinition.SetValueLocal(value!))
                {
                    continue;
                }
                var setting = DisplaySettingBuilder.CreateSetting(featureDefinition);
                if (setting != null)
                {
                    updateNotification?.Invoke(device.GetDeviceId(), setting);
                }
            }
        }

        private static void Poll()
        {
            if (!_enabled || Interlocked.Exchange(ref _polling, 1) == 1)
            {
                return;
            }
            try
            {
                List<IFeatureSyncDevice> devices;
                lock (_lock)
                {
                    devices = _devices.Values.ToList();
                }
                foreach (var device in devices)
                {
                    if (!_enabled)
                    {
                        break;
                    }
                    Sync(device);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception while polling devices for changes: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        private static void Sync(IFeatureSyncDevice device)
        {
            // A monitor flags the changes made on its menu in its New Control Value feature, which cannot be
            // read while the menu is open; the flag is cleared once the values are read.
            NewControlValueGuard? guard = null;
            if (device is IFeatureDevice featureDevice && featureDevice.GetFeatureDefinition(FeatureName.NewControlValue) is NewControlValue newControlValue)
            {
                guard = new NewControlValueGuard(device.GetDeviceId(), newControlValue);
                if (!guard.HasChanged())
                {
                    return;
                }
            }

            foreach (var feature in device.GetFeatures())
            {
                if (ExcludedFeatures.Contains(feature))
                {
                    continue;
                }
                if (device.CheckFeatureValueForUpdate(feature, out var value))
                {
                    Log.Information($"Feature '{feature}' of device '{device.GetDeviceId()}' changed outside the application.");
                    device.FeatureValueChanged(feature, value);
                }
            }

            guard?.Reset();
        }
    }
}
