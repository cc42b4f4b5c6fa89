
/*
 * Event record carrying a DeviceId and a flag; the flag defaults to false.
 */
namespace LensControlService.Events
{
    public record RemoveFromPrevConnectedStatusChanged : IEvent
    {
        public string DeviceId { get; init; }
        public bool RemoveFromPrevConnected { get; init; }

        public RemoveFromPrevConnectedStatusChanged()
        {
            this.DeviceId = "";
        }
    }
}
