using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A client's registration: its name and the message types it wants; the service sends it no other type.
/// </summary>
public record RegisterClient : JsonMessage
{
    public string Name { get; init; } = "";
    public List<string> Subscriptions { get; init; } = [];

    public void SubscribeTo<T>() where T : JsonMessage => Subscriptions.Add(typeof(T).Name);
}
