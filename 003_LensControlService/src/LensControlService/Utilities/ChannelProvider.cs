using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities;

/// <summary>
/// The release channel from the key-value database ("ReleaseChannel"), none when it is not written.
/// </summary>
public sealed class ChannelProvider(IKeyValueDatabase database) : IChannelProvider
{
    public string? Channel
    {
        get
        {
            string channel = database.Read(Keys.ReleaseChannel);
            return string.IsNullOrWhiteSpace(channel) ? null : channel;
        }
    }
}
