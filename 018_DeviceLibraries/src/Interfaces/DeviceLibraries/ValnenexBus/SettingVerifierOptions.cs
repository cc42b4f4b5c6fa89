/*
 * Options giving the delay SettingVerifier waits before each setting re-read.
 */
namespace LensControlService.DeviceLibraries.ValnenexBus;

public sealed class SettingVerifierOptions
{
    public const string Section = "SettingVerifier";

    /// <summary>
    /// At 500 ms, five failed attempts wait at least 2.5 s before throwing.
    /// </summary>
    public int RetryIntervalMilliseconds { get; set; } = 500;
}
