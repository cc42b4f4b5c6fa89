using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.AvayaWorkplace
{
    /// <summary>
    /// Creates the pipe client through which the Avaya Workplace plugin talks to the Avaya Workplace client SDK.
    /// </summary>
    public interface IAvayaIpcFactory
    {
        IAvayaWorkplacePipeClient CreateAvayaWorkplacePipeClient(ILoggerFactory loggerFactory);
    }
}
