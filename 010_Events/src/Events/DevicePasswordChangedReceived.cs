/*
 * Event record reporting a device's password-change outcome as a Status flag plus ErrorDesc.
 */
using System.Reflection.Metadata;

namespace LensControlService.Events
{
    public record DevicePasswordChangedReceived : IEvent
    {
        public string DeviceId { get; init; }
        public bool Status { get; init; }
        public string ErrorDesc { get; init; }

        /// <summary>
        /// Both strings start empty rather than null; Status defaults to false.
        /// </summary>
        public DevicePasswordChangedReceived()
        {
            this.DeviceId = string.Empty;
            this.ErrorDesc = string.Empty;
        }
    }
}
