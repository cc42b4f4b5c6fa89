/*
 * Display-name strings identifying two known desktop clients.
 */
namespace LensControlService.Interfaces.LensClientApi;

public sealed class WellKnownClientNames
{
    public const string LensDesktop = "Lens Desktop UI";
    public const string ValnenexStudio = "Valnenex Studio Desktop UI";
}
