// Stand-in for the monitor-control kit's ConnectionStatus: a device arrived or left.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum ConnectionStatus
    {
        Connected,
        Disconnected,
    }
}
