using System.Globalization;

namespace LensControlService.Utilities;

/// <summary>
/// Vendor and product ids as the device library writes them: four hexadecimal digits.
/// </summary>
public static class Int
{
    public static string ToHexString(int value) => value.ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>
    /// The number of a hexadecimal text, with or without "0x"; null when it is not one.
    /// </summary>
    public static int? FromHexString(string? value)
    {
        string digits = (value ?? "").Trim();
        if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            digits = digits[2..];
        }

        return int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int number) ? number : null;
    }
}
