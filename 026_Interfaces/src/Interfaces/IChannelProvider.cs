namespace LensControlService.Interfaces;

/// <summary>
/// The release channel that this installation follows, if any.
/// </summary>
public interface IChannelProvider
{
    string? Channel { get; }
}
