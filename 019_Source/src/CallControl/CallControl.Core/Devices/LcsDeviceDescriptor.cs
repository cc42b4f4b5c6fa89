using System;
using System.Collections.Generic;
using System.Linq;
using LensControlService.LensServiceApi.Messages;

namespace CallControl.Devices;

/// <summary>
/// LCS device information
/// </summary>
public record LcsDeviceDescriptor
{
    /// <summary>
    /// Gets or initializes the device ID.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the serial number of the device.
    /// </summary>
    public string SerialNumber { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the Bluetooth address of the device.
    /// </summary>
    public string BluetoothAddress { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the device path.
    /// </summary>
    public string DevicePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the device PID.
    /// </summary>
    public string DevicePid { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the system name of the device.
    /// </summary>
    public string SystemName { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the product name of the device.
    /// </summary>
    public string ProductName { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the vendor ID of the device.
    /// </summary>
    public string Vid { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the parent ID of the device.
    /// </summary>
    public string ParentId { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes the type of the device.
    /// </summary>
    public string DeviceType { get; init; } = string.Empty;

    /// <summary>
    /// Gets or initializes a value indicating whether the device is online.
    /// </summary>
    public bool IsOnline { get; init; }

    /// <summary>
    /// Gets or initializes a value indicating whether the device is attached.
    /// </summary>
    public bool Attached { get; init; }

    /// <summary>
    /// Gets or initializes a value indicating whether the device has a USB connection.
    /// </summary>
    public bool HasUsbConnection { get; init; }

    /// <summary>
    /// Gets or initializes the last attached time of the device in UTC.
    /// </summary>
    public DateTime LastAttachedUtc { get; init; }

    /// <summary>
    /// Gets or initializes the provider identifiers that handle the device connection.
    /// </summary>
    public IReadOnlyList<string> HandledByProviders { get; init; } = [];

    /// <summary>
    /// Creates a <see cref="LcsDeviceDescriptor"/> from an LCS <see cref="Device"/>.
    /// </summary>
    public static LcsDeviceDescriptor FromDevice(Device device)
    {
        // DeviceId is copied as is, while every other text field falls back to empty when the
        // device leaves it null.
        ArgumentNullException.ThrowIfNull(device);

        // A missing ConnectionDetails list gives HasUsbConnection false and no providers.
        // Providers are trimmed, blank ones dropped, and duplicates removed ignoring case, keeping
        // the first spelling seen. For example [" ProvA ", "provA", "", null] becomes ["ProvA"].
        // IsOnline is true only for the Online state, and DeviceType is stored as its ToString
        // form.
        return new LcsDeviceDescriptor
        {
            DeviceId = device.DeviceId,
            SerialNumber = device.SerialNumber ?? string.Empty,
            BluetoothAddress = device.BluetoothAddress ?? string.Empty,
            DevicePath = device.Path ?? string.Empty,
            DevicePid = device.Pid ?? string.Empty,
            SystemName = device.SystemName ?? string.Empty,
            ProductName = device.ProductName ?? string.Empty,
            Vid = device.Vid ?? string.Empty,
            ParentId = device.ParentId ?? string.Empty,
            DeviceType = device.DeviceType.ToString(),
            IsOnline = device.State == LensControlService.Utilities.DeviceState.Online,
            Attached = device.Attached,
            HasUsbConnection = device.ConnectionDetails?.Any(cd => cd.Type == LensControlService.Utilities.DeviceConnection.USB) == true,
            LastAttachedUtc = device.LastAttachedUtc,
            HandledByProviders = device.ConnectionDetails?
                .Select(cd => cd.HandledBy)
                .Where(handledBy => !string.IsNullOrWhiteSpace(handledBy))
                .Select(handledBy => handledBy.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? []
        };
    }
}
