
/*
 * Event record giving a slew outcome for one device setting, pairing Status and ErrorDesc with
 * Active and Value.
 */
namespace LensControlService.Events
{
    public record DeviceSettingSlewStatus : IEvent
    {
        public string DeviceId { get; init; }
        public string SettingName { get; init; }
        public bool Active { get; init; }
        public bool Status { get; init; }
        public long Value { get; init; }
        public string ErrorDesc { get; init; }

        /// <summary>
        /// All three strings default to empty; Value starts at 0 and both flags at false.
        /// </summary>
        public DeviceSettingSlewStatus()
        {
            this.DeviceId = "";
            this.SettingName = "";
            this.ErrorDesc = "";
        }
    }
}
