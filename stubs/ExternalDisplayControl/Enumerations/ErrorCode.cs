// Stand-in for the monitor-control kit's ErrorCode: the result of a display-mode call.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum ErrorCode
    {
        None = 0,
        InvalidParameter = 1,
    }
}
