/*
 * Builds FirmwareComponentsVersions from a device's JSON or from a rules document, and turns
 * device JSON into per-component name and version inputs for a firmware query. Empty or missing
 * input yields empty results rather than exceptions.
 */
namespace LensControlService.Devices.Device;

using System.Collections.Immutable;
using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

internal static class FirmwareComponentsVersionsParsers
{
    public static FirmwareComponentsVersions FromDeviceJson(string json)
    {
        // Blank input and the JSON literal null both give an empty instance instead of null.
        var res = !string.IsNullOrWhiteSpace(json)
            ? System.Text.Json.JsonSerializer.Deserialize<FirmwareComponentsVersions>(json, DefaultJsonOptions.Deserialize)
              ?? new FirmwareComponentsVersions()
            : new FirmwareComponentsVersions();
        return res;
    }

    public static List<DeviceComponentInput> ConvertDeviceJsonToFirmwareQueryInput(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }
        
        // Property names match case-insensitively here, unlike FromDeviceJson, which uses the
        // shared default options.
        var de = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
        var device = System.Text.Json.JsonSerializer.Deserialize<FirmwareComponentsVersions>(json, de) ?? new FirmwareComponentsVersions();
        
        var versionList = new List<DeviceComponentInput>();
        // Reflection walks every public property, and null or empty values are skipped. For
        // example, Usb set to "1.2" becomes Name "usb", Version "1.2".
        foreach (var prop in typeof(FirmwareComponentsVersions).GetProperties())
        {
            var value = prop.GetValue(device);
            if (value == null || value.ToString() == "")
                continue;

            versionList.Add(new DeviceComponentInput
            {
              Name = prop.Name.ToString().ToLower(), 
              Version = value?.ToString()  ?? ""
            }); 
        }
        return versionList;
    }

    public static FirmwareComponentsVersions FromRulesJsonDocument(Document rulesJson)
    {
        // DistinctBy keeps the first component of each type, so a duplicate type cannot make
        // ToImmutableDictionary throw.
        var versions = rulesJson.Components.DistinctBy(c => c.Type)
            .ToImmutableDictionary(c => c.Type, c => c.Version);

        // Keys are matched case-sensitively with the default string comparer, and any type absent
        // from the document becomes an empty string.
        return new FirmwareComponentsVersions
        {
            Usb = versions.GetValueOrDefault("usb") ?? "",
            Base = versions.GetValueOrDefault("base") ?? "",
            Tuning = versions.GetValueOrDefault("tuning") ?? "",
            Pic = versions.GetValueOrDefault("pic") ?? "",
            Camera = versions.GetValueOrDefault("camera") ?? "",
            Headset = versions.GetValueOrDefault("hs") ?? "",
            HeadsetLanguage = versions.GetValueOrDefault("hslang") ?? "",
            Bluetooth = versions.GetValueOrDefault("bt") ?? "",
            Bc5 = versions.GetValueOrDefault("bc5") ?? "",
            Bc05 = versions.GetValueOrDefault("bc05") ?? "",
            Language = versions.GetValueOrDefault("lang") ?? "",
            Version = versions.GetValueOrDefault("version") ?? "",
            Hdv = versions.GetValueOrDefault("hdv") ?? "",
            Dcx = versions.GetValueOrDefault("dcx") ?? "",
            DiskPartition = versions.GetValueOrDefault("diskpartition") ?? "",
            Bootloader = versions.GetValueOrDefault("bootloader") ?? "",
            AuxProc = versions.GetValueOrDefault("auxproc") ?? "",
            TuningPackage = versions.GetValueOrDefault("tuningpackage") ?? "",
            InternalDeviceUsb = versions.GetValueOrDefault("internal_device.usb") ?? "",
            HpVersion = versions.GetValueOrDefault("hp-version") ?? "",
            SetId = versions.GetValueOrDefault("setId") ?? ""
        };
    }
}
