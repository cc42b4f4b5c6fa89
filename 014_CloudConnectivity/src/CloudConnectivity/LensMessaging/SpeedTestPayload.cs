/*
 * Records nest to form a speed-test message: a payload holds a value, which holds event data,
 * whose metadata carries the bandwidth results. Each nested level is nullable and stays null
 * unless set in an initializer, while the string fields start from fixed defaults.
 */
using System;

namespace LensControlService.CloudConnectivity.LensMessaging
{
    public record SpeedTestPayload
    {
        public string Attr { get; init; } = "hubv3";
        public string Version { get; init; } = "0.0.1";

        public SpeedTestValue? Value { get; init; }
    }

    public record SpeedTestValue : DataModel.ProxyAgentData
    {
        /// <summary>
        /// Defaults to the UTC time when the record is created, so a value built early and sent
        /// later keeps the earlier time.
        /// </summary>
        public DateTime EventTime { get; init; } = DateTime.UtcNow;
        public string EventType { get; init; } = "DeviceInfo.deviceInfoUpdate";
        public string EventVersion { get; init; } = "0.0.1";

        public SpeedTestEventData? EventData { get; init; }
    }
 
    public record SpeedTestEventData
    {
        public string DeviceId { get; init; } = "";
        public string UpdateType { get; init; } = "CHANGED";

        public SpeedTestMetadata? Metadata { get; init; }
    }

    public record SpeedTestMetadata
    {
        public SpeedTestBandwidth? Bandwidth { get; init; } 
    }

    public record SpeedTestBandwidth
    {
        // Speedtest Data
        public DateTime EndTime { get; init; } = DateTime.UtcNow;
        /// <summary>
        /// None of the measurement fields are checked for range, and any that are left unset stay
        /// 0.
        /// </summary>
        public double DownloadMbps { get; init; }
        public double UploadMbps { get; init; }
        public int PingLatencyMs { get; init; }
        public int PingJitterMs { get; init; }
        public int PingLossPercent { get; init; }
    }
}
