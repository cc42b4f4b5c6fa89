using System;
using System.Collections.Generic;

namespace CallControl.Softphones;

/// <summary>
/// Plugin state.
/// </summary>
public record PluginState
{
    /// <summary>
    /// Plugin's unique identifier (GUID).
    /// </summary>
    public Guid Guid { get; init; } = Guid.Empty;

    /// <summary>
    /// Plugin's unique identifier.
    /// </summary>
    public PluginId PluginId { get; init; }

    /// <summary>
    /// Name of plugin.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Indicates whether the plugin is enabled or disable.
    /// </summary>
    public bool IsEnabled { get; init; }

    /// <summary>
    /// Indicates wherher one of target executable files (in ProcessNames array) is running in system.
    /// </summary>
    public bool IsSoftphoneProcessRunning { get; init; }

    /// <summary>
    /// Indicates whether the CallControl can find and connect to one of target executable files (in ProcessNames array) (also to their child processes) as a process using socket.
    /// </summary>
    public bool IsConnectedToSoftphoneProcess { get; init; }
}

/// <summary>
/// Holds information about a softphone's active device.
/// </summary>
public record SoftphoneActiveDeviceInfo
{
    /// <summary>
    /// Unique identifier of the device.
    /// </summary>
    public required string DeviceId { get; init; }

    /// <summary>
    /// Name of the device.
    /// </summary>
    public required string DeviceName { get; init; }

    /// <summary>
    /// PID of the USB controller or hardware controller for hardware phone.
    /// </summary>
    public required uint DevicePid { get; init; }

    /// <summary>
    /// Serial number, if available.
    /// </summary>
    public required string SerialNumber { get; init; }

    /// <summary>
    /// Path of the device.
    /// </summary>
    public required string SystemPath { get; init; }
}

/// <summary>
/// The immutable DTO describing one softphone client.
/// </summary>
/// <param name="PluginGuid">Static unique identifier (e.g. Guid.Parse("58D3DB71-90EA-43DE-A89F-5FF4A3D88713").</param>
/// <param name="PluginId">Process-local identifier from SoftphoneDescriptor.json.</param>
/// <param name="PluginName">Human-readable name from SoftphoneDescriptor.json.</param>
/// <param name="ProcessNames">Windows process executable names (without .exe).</param>
/// <param name="ProcessType">Process type of the softphone.</param>
public sealed record SoftphoneDescriptor(
    Guid PluginGuid,
    PluginId PluginId,
    string PluginName,
    IReadOnlyList<string> ProcessNames,
    SoftphoneProcessType ProcessType);
