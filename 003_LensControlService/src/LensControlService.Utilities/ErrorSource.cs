/*
 * Areas an error comes from, with Unknown as the zero default.
 */
namespace LensControlService.Utilities;

public enum ErrorSource
{
    Unknown,
    MtrOnboarding,
    Dfu,
    LanguageSelectionSetting,
    DeviceSettings,
    CloudSpeedTest,
    Device
}
