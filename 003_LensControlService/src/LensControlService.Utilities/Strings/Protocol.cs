/*
 * Connection-protocol strings. Most are capitalized names, while Auth is the lowercase word auth.
 */
namespace LensControlService.Utilities;

public static class Protocol
{
    public const string Usb = "USB";
    public const string Bluetooth = "Bluetooth";
    public const string IP = "IP";
    public const string A2B = "A2B";
    public const string Unknown = "Unknown";
    public const string Auth = "auth";
}
