using LensControlService.Interfaces;
using Microsoft.Extensions.Configuration;

namespace LensControlService.Utilities;

/// <summary>
/// The release channel from the configuration ("Lens:Channel"); none when it is not set.
/// </summary>
public sealed class ChannelProvider(IConfiguration configuration) : IChannelProvider
{
    public string? Channel => configuration["Lens:Channel"];
}
