using System.Text.RegularExpressions;

namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Helpers for USB device paths.
    /// </summary>
    public static class UsbMethods
    {
        private static readonly Regex VidPidPattern = new(@"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})", RegexOptions.IgnoreCase);

        /// <summary>
        /// Extracts the vendor and product ids (four hex digits, lower case) from a device path such as
        /// <c>\\?\usb#vid_03f0&amp;pid_06b5&amp;mi_00#...</c>; empty strings if the path has none.
        /// </summary>
        public static (string vid, string pid) ExtractVidPid(string devicePath)
        {
            var match = VidPidPattern.Match(devicePath ?? string.Empty);
            if (!match.Success)
            {
                return (string.Empty, string.Empty);
            }
            return (match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value.ToLowerInvariant());
        }
    }
}
