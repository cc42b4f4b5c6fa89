/*
 * Builds a new AvayaWorkplacePipeClient on each call, passing the caller's logger factory straight
 * through.
 */
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.AvayaWorkplace
{
    public class AvayaIpcFactory : IAvayaIpcFactory
    {
        public IAvayaWorkplacePipeClient CreateAvayaWorkplacePipeClient(ILoggerFactory loggerFactory)
        {
            return new AvayaWorkplacePipeClient(loggerFactory);
        }
    }
}
