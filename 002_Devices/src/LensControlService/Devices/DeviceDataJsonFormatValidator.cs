using LensControlService.Utilities;
using System.Collections.Generic;
using System.Text.Json;

namespace LensControlService.Devices
{
    internal static class DeviceDataJsonFormatValidator
    {
        /// <summary>
        /// True for a non-empty array of devices, or for a single object with a non-empty DeviceId.
        /// </summary>
        internal static bool IsValid(string jsonContent)
        {
            // Test if it's valid JSON array format with multiple devices
            try
            {
                // A single JSON object throws here and is then retried below. An empty array or
                // "null" also falls through to the retry.
                var deviceDataList = JsonSerializer.Deserialize<List<DeviceData>>(jsonContent);
                if (deviceDataList != null && deviceDataList.Count > 0)
                {
                    return true;
                }
            }
            catch (JsonException)
            {
                // Not array format, try single object format
            }

            // Test if it's valid JSON single object format (backward compatibility)
            try
            {
                var deviceData = JsonSerializer.Deserialize<DeviceData>(jsonContent);
                // A JSON "null" deserializes to null and is rejected. Exceptions other than
                // JsonException are not caught.
                return deviceData is not null && !string.IsNullOrEmpty(deviceData.DeviceId);
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
