/*
 * Connection state of a display: online, offline, or in DFU mode, numbered 0 to 2.
 */
namespace DisplayManagerCore
{
    public enum DisplayState
    {
        Online = 0,
        Offline = 1,
        DfuMode = 2
    }
}
