/*
 * Debounces and fans out notifications for camera features that have dependents. Each key maps to
 * the features whose settings must be re-sent when it changes, and repeated changes within the
 * wait window collapse into a single notification from the last request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DisplayManagerCore.Defines;

namespace DisplayManagerCore.DisplayCamera;

/// <summary>
/// Defines the timeout for processing pending feature requests.
/// </summary>
public static class CameraFeatureDependencyDefines
{
    /// <summary>
    /// Debounce window in milliseconds, shared by every camera and feature.
    /// </summary>
    private static int _requestProcessingWaitTime = 500;
    private static List<CameraFeatureName> _pendingFeatureRequests = new();

    /// <summary>
    /// White balance lists itself, so a white-balance change re-sends its own setting.
    /// </summary>
    private static Dictionary<CameraFeatureName, List<CameraFeatureName>> _featureDependencyHandlers = new() 
        {
            { CameraFeatureName.CameraWhiteBalance,
                new List<CameraFeatureName>
                {
                    CameraFeatureName.CameraWhiteBalance
                }
            }
        };

    /// <summary>
    /// For example, requests at 0 ms and 200 ms both enter the list. The first wakes at 500 ms,
    /// removes one entry, sees the other and returns true. The second wakes at 700 ms, finds none
    /// left and returns false, so only the second one notifies.
    /// </summary>
    private static bool WaitAndCheckPendingRequest(CameraFeatureName feature)
    {
        lock (_pendingFeatureRequests)
        {
            _pendingFeatureRequests.Add(feature);
        }
        Thread.Sleep(_requestProcessingWaitTime);
        lock (_pendingFeatureRequests)
        {
            _pendingFeatureRequests.Remove(feature);
            return _pendingFeatureRequests.Contains(feature);
        }
    }

    public static void HandleCameraDependentFeatures(string cameraDeviceId, IFeatureDevice display, CameraFeatureName feature, Action<string, DisplaySetting> updateNotification)
    {
        if (_featureDependencyHandlers.TryGetValue(feature, out var dependentFeatures))
        {
            // Without a callback nothing would be sent, so the wait is skipped.
            if (updateNotification != null)
            {
                if (WaitAndCheckPendingRequest(feature))
                {
                    return;
                }
            }
            // Single threaded UI update 
            foreach (var dependentFeature in dependentFeatures)
            {
                var featureDef = display.GetFeatureDefinition(dependentFeature);
                if (featureDef != null && updateNotification != null)
                {
                    updateNotification(cameraDeviceId, DisplaySettingBuilder.CreateSetting(featureDef));
                }
            }
        }
    }
}
