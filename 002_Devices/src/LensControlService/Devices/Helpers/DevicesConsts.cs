/*
 * Holds the name and product IDs of two variants of one dock.
 */
namespace LensControlService.Devices.Helpers
{
    public static class DevicesConsts
    {
        public const string G6HendrixxDock280VariantDeviceName = "IXVEVO Thunderbolt 4 Ultra 280W G6 Dock";
        /// <summary>
        /// The two PIDs are written in different bases, decimal here and hex below.
        /// </summary>
        public const int G6HendrixxDock280VariantPid = 5047;
        public const int G6HendrixxDock180VariantPid = 0x03B7;
    }
}
