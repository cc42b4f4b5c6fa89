using System;

namespace LensControlService.Interfaces
{
    public sealed class ShutdownTimeouts
    {
        /// <summary>
        /// Longer time to give our host AND the devices lower-level queues a chance to finalize any supported shutdown activities
        /// on our Singular.
        /// </summary>
        public static TimeSpan ServiceHost = TimeSpan.FromSeconds(65);

        public static TimeSpan DefaultBackgroundService = TimeSpan.FromSeconds(10);
        public static TimeSpan DevicesBackgroundService = TimeSpan.FromSeconds(10);
        public static TimeSpan SocketServerBackgroundService = TimeSpan.FromSeconds(10);
        /// <summary>
        /// DFU execution gets 60 s, the longest budget of any single service. That still fits
        /// inside the 65 s ServiceHost budget above.
        /// </summary>
        public static TimeSpan DfuExecutionBackgroundService = TimeSpan.FromSeconds(60);
        public static TimeSpan LensMessagingBackgroundService = TimeSpan.FromSeconds(10);
    }
}
