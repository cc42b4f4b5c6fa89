using System.Globalization;

namespace LensControlService.Utilities;

/// <summary>
/// Arithmetic on MAC addresses written as hexadecimal digits with or without separators.
/// </summary>
public static class MacAddressHelpers
{
    /// <summary>
    /// The address one below <paramref name="macAddress"/> (a device's Bluetooth address is its base address plus one),
    /// written in the same layout.
    /// </summary>
    public static string SubtractOneFromMacAddress(ReadOnlySpan<char> macAddress)
    {
        char[] result = macAddress.ToArray();
        for (int i = result.Length - 1; i >= 0; i--)
        {
            if (!char.IsAsciiHexDigit(result[i]))
            {
                continue;
            }

            int digit = int.Parse(result[i].ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            bool borrow = digit == 0;
            string written = ((digit + 15) % 16).ToString("X", CultureInfo.InvariantCulture);
            result[i] = char.IsLower(result[i]) ? char.ToLowerInvariant(written[0]) : written[0];
            if (!borrow)
            {
                break;
            }
        }

        return new string(result);
    }
}
