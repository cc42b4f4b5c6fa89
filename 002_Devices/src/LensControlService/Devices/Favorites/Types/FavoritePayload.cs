/*
 * Carries an action and a value, both defaulting to empty strings rather than null.
 */
namespace LensControlService.Devices.Favorites;

public sealed class FavoritePayload
{
    public string Action { get; init; } = "";
    public string Value { get; init; }  = "";
}
