// Stand-in for the monitor-control kit's OnOffStatus.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum OnOffStatus
    {
        OFF,
        ON,
    }
}
