// Stand-in for the monitor-control kit's VCPErrorCode: the result of a VCP (DDC/CI) call.
// The kit's callers test success as None, Success, SUCCESS or SET_CMD_SUCCESSFULLY, so all four are 0.
namespace IXVEVO.ExternalDisplayControl.Enumerations
{
    public enum VCPErrorCode
    {
        None = 0,
        Success = 0,
        SUCCESS = 0,
        SET_CMD_SUCCESSFULLY = 0,
        NotSupported = 1,
        VCPCODE_STATUS_FAIL_READ_DATA_ERROR = 2,
        VCPCODE_STATUS_FAIL_WRITE_DATA_ERROR = 3,
        VCPCapabilityError = 4,
    }
}
