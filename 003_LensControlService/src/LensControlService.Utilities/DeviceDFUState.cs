namespace LensControlService.Utilities;

public enum DeviceDFUState
{
    Available,
    Started,
    Completed,
    Unknown
}
