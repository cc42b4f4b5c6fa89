/*
 * Declares one async method whose result is an unnamed pair of strings.
 */
namespace LensControlService.Utilities.Networking;

public interface IWifiNetshRunner
{
    Task<(string, string)> ExecuteAsync();
}
