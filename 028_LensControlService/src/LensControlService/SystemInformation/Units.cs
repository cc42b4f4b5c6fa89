using System.Globalization;

namespace LensControlService.Utilities;

/// <summary>
/// Memory sizes as Windows shows them, in gibibytes with one decimal ("15.8 GB").
/// </summary>
public static class Units
{
    private const double BytesPerKibibyte = 1024;

    public static string BytesToHumanReadableGibibytes(double bytes) =>
        KibibytesToHumanReadableGibibytes(bytes / BytesPerKibibyte);

    public static string KibibytesToHumanReadableGibibytes(double kibibytes) =>
        string.Format(CultureInfo.InvariantCulture, "{0:0.0} GB", kibibytes / BytesPerKibibyte / BytesPerKibibyte);
}
