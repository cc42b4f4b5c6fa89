/*
 * Answers whether a device, identified by its vid and pid strings, is blocked.
 */
namespace CallControl.Devices;

public interface IBlockedDevicePolicy
{
    bool IsBlocked(string vid, string pid);
}
