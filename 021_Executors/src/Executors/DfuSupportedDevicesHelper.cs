using LensControlService.Interfaces;
using LensControlService.Utilities;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace LensControlService.Executors
{
    /// <summary>
    /// Helper class used by the CloudDfuTask to query the the name of the DFU executor to be used for a connected device.
    /// This class will query each DFU executor that exists in the DFU executor registry.
    /// Each DFU executor implements "--supported-devices" showing the supported CRISPR devices and their properties.
    /// For a given device, query the device's properties and compare against the supported device definitions in each executor.
    /// If a match is found, return the name of the executor for use in DFU operations.
    /// </summary>
    public interface IDfuSupportedDevicesHelper
    {
        /// <summary>
        /// returns the DFU executor FileName or null.
        /// </summary>
        ExecutorData? QueryDfuExecutorFileNameForDevice(DeviceData deviceData);

        /// <summary>
        /// Returns the executor file name that should be used for recovery of *stuck* DFU devices.
        /// Semantics:
        /// - If two executors present with the same VID/PID, choose the one with the highest DFU protocol number.
        ///   (e.g. bl_blade (5.2.883) vs bl_blade_2 (5.2.884) -> select bl_blade_2).
        /// - If devices are otherwise identical, prefer the most-recently updated executor (use file timestamp heuristics).
        /// Returns an object containing the executor file name and protocol version, or null if no match found.
        /// </summary>
        ExecutorData? QueryDfuExecutorFileNameForStuckDfuDevice(DeviceData deviceData);

        /// <summary>
        /// Returns true if any executor registered in the DFU executor directory supports the given device definition.
        /// </summary>
        bool IsDeviceSupportedByExecutors(DeviceData deviceData);
    }
}
