/*
 * Builds a manufacturer-to-vendor-ID table once, when the type is first used, from
 * Config/ManufacturerVendorIds.json beside the application, and answers lookups against that
 * shared static dictionary.
 */
using Newtonsoft.Json;
using Serilog;

namespace DisplayManagerCore.Defines
{
    public static class DisplayVendorIdDefines
    {

        #region manufacturer to vendor id mapping
        private static Dictionary<string, string> LoadManufacturerVendorIDs()
        {
            var jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "ManufacturerVendorIds.json");
            if (!File.Exists(jsonPath))
            {
                Log.Warning($"ManufacturerVendorIds.json not found, using default vendor ID for HP.");
                // Without the file, a single built-in entry is used so lookups still work.
                return new Dictionary<string, string> { { "HPN", "0x03F0" } };
            }

            var jsonString = File.ReadAllText(jsonPath);
            var deserialized = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonString);
            // A JSON literal null deserializes to null, which gives an empty table where no
            // manufacturer is supported; malformed JSON throws here, during type initialization.
            return deserialized ?? new Dictionary<string, string>();
        }

        public static Dictionary<string, string> ManufacturerVendorIDs = LoadManufacturerVendorIDs();

        public static bool IsManufacturerSupported(string manufacturer)
        {
            if (string.IsNullOrEmpty(manufacturer))
            {
                return false;
            }
            return ManufacturerVendorIDs.ContainsKey(manufacturer);
        }

        /// <summary>
        /// Returns an empty string for a null, empty or unknown manufacturer, so callers test for
        /// that instead of catching KeyNotFoundException.
        /// </summary>
        public static string GetVendorID(string manufacturer)
        {
            if (!IsManufacturerSupported(manufacturer))
            {
                return string.Empty;
            }
            return ManufacturerVendorIDs[manufacturer];
        }
        #endregion
    }
}
