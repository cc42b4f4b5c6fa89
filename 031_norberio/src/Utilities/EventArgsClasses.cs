/*
 * Names the two DFU action kinds, detach and attach, that callers pass around.
 */
namespace LensControlService.Utilities
{
    public enum DfuActionType
    {
        Detach,
        Attach,
    }
}
