// Stand-in for the monitor-control kit's FOVType: a display camera's field of view.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum FOVType
    {
        Wide,
        Medium,
        Narrow,
    }
}
