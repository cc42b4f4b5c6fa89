/*
 * Contract for one display: describe it, read or write settings by name, handle its firmware
 * version and update, track its DisplayState, and wait for a settings request.
 */
namespace DisplayManagerCore
{
    public interface IDisplay : IDisposable
    {
        public DisplayInfo CreateInfo();
        public List<DisplaySetting> GetSettings();
        public DisplaySetting GetSetting(string name);
        public bool SetSetting(string name, object value);
        public string GetFirmwareVersion();
        public bool UpdateFirmwareVersion();
        public DisplayState GetState();
        public void SetState(DisplayState state);
        public void WaitForGetSettingsRequest(int milliseconds);
    }
}
