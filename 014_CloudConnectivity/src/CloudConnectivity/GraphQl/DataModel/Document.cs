/*
 * Record holding a list of Component entries; Components stays null unless it is set.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record Document
{
    public List<Component> Components { get; init; }
}
