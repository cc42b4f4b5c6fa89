using System.Linq;

namespace LensControlService.Utilities;

/// <summary>
/// The versions of a device's firmware components, as the device library reports them and as the cloud's
/// release rules name them.
/// </summary>
public record FirmwareComponentsVersions
{
    public string Usb { get; init; } = "";
    public string Base { get; init; } = "";
    public string Tuning { get; init; } = "";
    public string Pic { get; init; } = "";
    public string Camera { get; init; } = "";
    public string Headset { get; init; } = "";
    public string HeadsetLanguage { get; init; } = "";
    public string Bluetooth { get; init; } = "";
    public string Bc5 { get; init; } = "";
    public string Bc05 { get; init; } = "";
    public string Language { get; init; } = "";
    public string Version { get; init; } = "";
    public string Hdv { get; init; } = "";
    public string Dcx { get; init; } = "";
    public string DiskPartition { get; init; } = "";
    public string Bootloader { get; init; } = "";
    public string AuxProc { get; init; } = "";
    public string TuningPackage { get; init; } = "";
    public string InternalDeviceUsb { get; init; } = "";
    public string HpVersion { get; init; } = "";
    public string SetId { get; init; } = "";
    public string ReleaseNotesUrl { get; init; } = "";

    /// <summary>
    /// True when no component has a version.
    /// </summary>
    public bool IsEmpty()
    {
        return new[]
        {
            Usb, Base, Tuning, Pic, Camera, Headset, HeadsetLanguage, Bluetooth, Bc5, Bc05, Language, Version, Hdv, Dcx,
            DiskPartition, Bootloader, AuxProc, TuningPackage, InternalDeviceUsb, HpVersion, SetId,
        }.All(string.IsNullOrWhiteSpace);
    }
}
