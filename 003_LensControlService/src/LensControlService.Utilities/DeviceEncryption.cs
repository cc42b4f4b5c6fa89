/*
 * Device encryption state: -1 is Unknown and 0, the default, is Unencrypted.
 */
namespace LensControlService.Utilities;

public enum DeviceEncryption
{
    Unknown = -1,
    Unencrypted = 0,
    Encrypted = 1
}
