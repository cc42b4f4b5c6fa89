
/*
 * Event record naming a device and setting, with an Active flag and long Value and Rate; its
 * init-only properties can't change after construction.
 */
namespace LensControlService.Events
{
    public record DeviceSettingSlewRequested : IEvent
    {
        public string DeviceId { get; init; }
        public string SettingName { get; init; }
        public bool Active { get; init; }
        public long Value { get; init; }
        public long Rate { get; init; }

        /// <summary>
        /// Only the strings get defaults; Value and Rate start at 0 and Active at false.
        /// </summary>
        public DeviceSettingSlewRequested()
        {
            this.DeviceId = "";
            this.SettingName = "";
        }

    }
}
