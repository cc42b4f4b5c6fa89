/*
 * Receives system audio devices as objects when attached and as id strings when detached.
 */
namespace CallControl.Devices
{
    public interface ISystemAudioDeviceListener
    {
        void SystemDeviceAttached(ISystemAudioDevice device);
        void SystemDeviceDetached(string systemDeviceId);

    }
}
