// Stand-in for Microsoft.Azure.Devices.Shared.TwinCollection: the properties of a device twin, as JSON.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Azure.Devices.Shared;

public sealed class TwinCollection
{
    private readonly JsonObject properties = [];

    public object? this[string propertyName]
    {
        get => this.properties[propertyName];
        set => this.properties[propertyName] = JsonSerializer.SerializeToNode(value);
    }

    public string ToJson() => this.properties.ToJsonString();
}
