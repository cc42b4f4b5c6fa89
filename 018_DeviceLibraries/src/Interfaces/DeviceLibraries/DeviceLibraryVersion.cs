namespace LensControlService.DeviceLibraries;

/// <summary>
/// A native library that the device library loaded, with its version.
/// </summary>
public sealed record DeviceLibraryVersion(string LibraryName, string LibraryVersion);
