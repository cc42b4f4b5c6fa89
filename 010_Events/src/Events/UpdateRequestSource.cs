namespace LensControlService.Events;

public enum UpdateRequestSource
{
    Client,
    Policy,
}
