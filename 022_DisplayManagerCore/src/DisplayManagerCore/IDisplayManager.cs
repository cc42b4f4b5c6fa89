/*
 * Contract over all displays: list them, get or set settings by serial number and setting name,
 * check for and run firmware updates, and raise CallbackEvent notifications through EventHandler.
 */
namespace DisplayManagerCore
{
    public interface IDisplayManager : IDisposable
    {
        event Action<CallbackEvent> EventHandler;
        List<DisplayInfo> GetDisplays();
        List<DisplaySetting> GetDisplaySettings(string serialNumber);
        DisplaySetting GetDisplaySetting(string serialNumber, string name);
        bool SetDisplaySetting(string serialNumber, string name, object value);

        bool CheckFirmwareUpdateAvailability(string serialNumer, out string firmwareVersion);

        bool ExecuteFirmwareUpdate(string serialNumer);

        public void Init();
    }
}
