using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// The base of every socket API message, and the wire format that the service and its clients share: a message
/// travels as one line of UTF-8 JSON ended by "\n", an envelope <c>{"Type":"DeviceList","Message":{...}}</c> that names
/// the message's type and carries its JSON. The JSON is that of the source-generated Messages.JsonMessageRegistryContext,
/// which the program loads with the "Messages" assembly.
/// </summary>
public abstract record JsonMessage
{
    private static readonly Lazy<JsonSerializerContext> Context = new(FindContext);
    private static readonly Lazy<Dictionary<string, Type>> Types = new(() => typeof(JsonMessage).Assembly.GetTypes()
        .Where(type => type.IsSubclassOf(typeof(JsonMessage)))
        .ToDictionary(type => type.Name));

    /// <summary>
    /// The message's envelope, without the line's end.
    /// </summary>
    public string ToLine() =>
        $$"""{"Type":"{{GetType().Name}}","Message":{{JsonSerializer.Serialize(this, GetType(), Context.Value)}}}""";

    /// <summary>
    /// The message of an envelope; throws for a line that is no envelope or names no message type.
    /// </summary>
    public static JsonMessage FromLine(string line)
    {
        using var envelope = JsonDocument.Parse(line);
        var name = envelope.RootElement.GetProperty("Type").GetString() ?? "";
        if (!Types.Value.TryGetValue(name, out var type))
        {
            throw new NotSupportedException($"Unknown message type '{name}'");
        }

        return (JsonMessage?)envelope.RootElement.GetProperty("Message").Deserialize(type, Context.Value)
            ?? throw new JsonException($"{name} without a message");
    }

    private static JsonSerializerContext FindContext() =>
        AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType("Messages.JsonMessageRegistryContext"))
            .FirstOrDefault(type => type is not null)?.GetProperty("Default")?.GetValue(null) as JsonSerializerContext
        ?? throw new InvalidOperationException("Cannot find MessageRegistryContext in any assembly");
}
