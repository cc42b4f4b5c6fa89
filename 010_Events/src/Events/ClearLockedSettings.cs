
/*
 * Event record carrying a settable DeviceId, which the constructor starts non-null.
 */
namespace LensControlService.Events
{
    public record ClearLockedSettings : IEvent
    {
        public string DeviceId { get; set; }

        public ClearLockedSettings()
        {
            DeviceId = string.Empty;
        }
    }
}
