/*
 * Event record carrying a request Guid, which stays Guid.Empty unless an initializer sets it.
 */
using System;

namespace LensControlService.Events
{
    public record RequestMIRIVOLogs : IEvent
    {
        public Guid RequestId { get; init; }
        public RequestMIRIVOLogs()
        {
            RequestId = Guid.Empty;
        }
    }
}
