
/*
 * Debounces feature-change events and, for the call that survives, sends fresh settings for the
 * features that depend on the changed one. HandleDependentFeatures first parks the call in a
 * shared pending list, then walks the static dependency map transitively and sends one
 * notification for each dependent the device defines. All threads share the pending list, and it
 * is guarded by locking on itself.
 */
namespace DisplayManagerCore.Defines
{
    public class FeatureDependencyDefines
    {
        private static readonly int _requestProcessingWaitTime = 500;
        private static readonly List<FeatureName> _pendingFeatureRequests = new();
        /// <summary>
        /// Entries chain: Brightness reaches AutoBrightness, then DynamicContrast, then Contrast.
        /// </summary>
        private static readonly Dictionary<FeatureName, List<FeatureName>> _dependentFeatures = new()
        {
            { FeatureName.Brightness, new List<FeatureName> { FeatureName.PowerConsumption, FeatureName.AutoBrightness} },
            { FeatureName.DynamicContrast, new List<FeatureName> { FeatureName.Contrast } },
            { FeatureName.ColorPreset, new List<FeatureName> { FeatureName.DynamicContrast, FeatureName.CustomRGB, FeatureName.BlackStretch} },
            { FeatureName.ResolutionAndRefreshRate, new List<FeatureName> { FeatureName.ResolutionAndRefreshRate} },
            { FeatureName.AutoBrightness, new List<FeatureName> { FeatureName.DynamicContrast} },
            { FeatureName.PowerMode, new List<FeatureName> { FeatureName.AutoSleep} },
            { FeatureName.HDR, new List<FeatureName> { FeatureName.AutoBrightness, FeatureName.DynamicContrast, FeatureName.BlackStretch} },
            { FeatureName.SchedulerEnable, new List<FeatureName> { FeatureName.PowerScheduler } },
            { FeatureName.AutoSwitchInputSource, new List<FeatureName> { FeatureName.PersistentUSBCInputState } },
            { FeatureName.SplitScreen, new List<FeatureName> { FeatureName.AutoSwitchInputSource } }
        };

        /// <summary>
        /// Returns true if another request for the same feature was queued during the sleep, so
        /// only the last call in a burst gets false. For example, A adds at 0 ms and B at 200; A
        /// wakes at 500, removes one copy, still sees B's and returns true; B wakes at 700 and
        /// returns false.
        /// </summary>
        public static bool WaitAndCheckPendingRequest(FeatureName feature, int waitTime)
        {
            lock (_pendingFeatureRequests) { _pendingFeatureRequests.Add(feature); }
            Thread.Sleep(waitTime);
            lock (_pendingFeatureRequests)
            {
                _pendingFeatureRequests.Remove(feature);
                return _pendingFeatureRequests.Contains(feature);
            }
        }

        public static void CollectDependentFeatures(
        Dictionary<FeatureName, List<FeatureName>> dependencyMap,
        FeatureName feature,
        HashSet<FeatureName> collected)
        {
            if (dependencyMap != null && dependencyMap.TryGetValue(feature, out var directDependents))
            {
                if (directDependents != null)
                {
                    foreach (var dependent in directDependents)
                    {
                        // HashSet.Add returns false for a feature already collected, which ends
                        // recursion on cycles such as ResolutionAndRefreshRate listing itself.
                        if (collected.Add(dependent))
                        {
                            CollectDependentFeatures(dependencyMap, dependent, collected);
                        };
                    }
                }
            }
        }

        public static void HandleDependentFeatures(
            IFeatureDevice display,
            FeatureName feature,
            Action<string, DisplaySetting> updateNotification)
        {
            // The 500 ms wait blocks the calling thread and runs only when a callback is given.
            if (updateNotification != null && WaitAndCheckPendingRequest(feature, _requestProcessingWaitTime))
            {
                return;
            }

            var collected = new HashSet<FeatureName>();
            CollectDependentFeatures(_dependentFeatures, feature, collected);

            // HashSet order is unspecified, so notifications have no fixed order; the changed
            // feature is included only if it can be reached from its own dependents.
            foreach (var featureName in collected)
            {
                var feat = display.GetFeatureDefinition(featureName);
                if (feat != null && updateNotification != null)
                {
                    updateNotification(display.GetDeviceId(), DisplaySettingBuilder.CreateSetting(feat));
                }
            }
        }
    }
}
