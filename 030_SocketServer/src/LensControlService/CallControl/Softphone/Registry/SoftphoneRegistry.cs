/*
 * Keeps the latest softphone list published on the bus and, for a softphone id, returns the ids of
 * every softphone that shares its display name.
 */
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.Softphone.Registry;

/// <summary>
/// Keeps the softphones of the latest <see cref="RegisteredSoftphonesChanged"/>; softphones of one display name are
/// siblings.
/// </summary>
public sealed class SoftphoneRegistry : EventHandlingBackgroundService, ISoftphoneRegistry
{
    private IReadOnlyList<RegisteredSoftphonesChanged.RegisteredSoftphone> softphones = [];

    public SoftphoneRegistry(ILogger<SoftphoneRegistry> logger, IBus eventBus)
        : base(logger, nameof(SoftphoneRegistry), eventBus)
    {
        // Each event replaces the whole list rather than merging into it.
        subscription.RegisterBlocking<RegisteredSoftphonesChanged>(changed => softphones = changed.Softphones);
    }

    public IEnumerable<string> GetSiblingIds(string softphoneId)
    {
        // A local copy, so the lookup and the filter below both see one list even when an event
        // swaps it mid-call.
        var known = softphones;
        var softphone = known.FirstOrDefault(s => s.Id == softphoneId);
        // An unknown id yields just itself; with A and B both named "Desk", GetSiblingIds("A")
        // yields A and B, the asked id included.
        return softphone is null ? [softphoneId] : known.Where(s => s.DisplayName == softphone.DisplayName).Select(s => s.Id);
    }
}
