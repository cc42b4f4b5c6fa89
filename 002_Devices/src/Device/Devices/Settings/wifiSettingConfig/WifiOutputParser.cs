using System.Text.Json;
using System.Text.RegularExpressions;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Turns the output of "netsh wlan show networks" into the value of the "WiFi Available SSID Info" setting.
/// </summary>
internal static partial class WifiOutputParser
{
    /// <summary>
    /// The names of the visible networks ("SSID n : name" lines; hidden networks, which have no name, left out),
    /// each once, as a JSON array.
    /// </summary>
    public static string ParseNetshOutputToSettingValue(string[] outputLines)
    {
        var ssids = outputLines
            .Select(line => SsidLine().Match(line.TrimEnd('\r')))
            .Where(match => match.Success && match.Groups[1].Length > 0)
            .Select(match => match.Groups[1].Value)
            .Distinct();

        return JsonSerializer.Serialize(ssids);
    }

    [GeneratedRegex(@"^\s*SSID \d+\s*: ?(.*)$")]
    private static partial Regex SsidLine();
}
