/*
 * Windows Installer exit codes meaning success, alone or with a reboot started or required.
 */
namespace LensControlService.Interfaces.Msi
{
    public sealed class SuccessCodes
    {
        public const int Success = 0;
        public const int SuccessRebootInitiated = 1641;
        public const int SuccessRebootRequired = 3010;
    }
}
