/*
 * Turns a native PolyBus result code into an exception. Any value other than Success raises an
 * InvalidOperationException whose text joins the caller's context message, a lowercase description
 * of the code and its numeric value.
 */
namespace LensControlService.DeviceLibraries.PolyBus.Dll;

/// <summary>
/// The class holds no state and has only a static method, so callers use it as
/// PolyBusDllResultVerifier.Verify(...) right after each native call.
/// </summary>
internal sealed class PolyBusDllResultVerifier
{
    /// <summary>
    /// message should describe the attempted operation, because it starts the exception text. For
    /// example, Verify(PolyBusDllResult.Timeout, "Reading devices failed") throws "Reading devices
    /// failed, timeout (N)", where N is Timeout's integer value. Verify(PolyBusDllResult.Success,
    /// ...) simply returns.
    /// </summary>
    public static void Verify(PolyBusDllResult result, string message)
    {
        string resultMessage;
        // The switch only chooses the description text; whether an exception is thrown is decided
        // after it, from the result alone. Success therefore also gets a description, but that
        // text never appears in an exception.
        switch (result)
        {
            case PolyBusDllResult.Success:
                resultMessage = "operation finished successfully";
                break;
            case PolyBusDllResult.Failure:
                resultMessage = "operation failed";
                break;
            case PolyBusDllResult.BufferTooSmall:
                resultMessage = "buffer too small";
                break;
            case PolyBusDllResult.IllegalArgument:
                resultMessage = "illegal argument";
                break;
            case PolyBusDllResult.NotFound:
                resultMessage = "not found";
                break;
            case PolyBusDllResult.NotSupported:
                resultMessage = "not supported";
                break;
            case PolyBusDllResult.DataNotAvailable:
                resultMessage = "data not available";
                break;
            case PolyBusDllResult.Busy:
                resultMessage = "busy";
                break;
            case PolyBusDllResult.UsageNotFound:
                resultMessage = "usage not found";
                break;
            case PolyBusDllResult.NotImplemented:
                resultMessage = "not implemented";
                break;
            case PolyBusDllResult.InvalidProductSerialNumber:
                resultMessage = "invalid product serial number";
                break;
            case PolyBusDllResult.InvalidProductBuildNumber:
                resultMessage = "invalid product build number";
                break;
            case PolyBusDllResult.InvalidReference:
                resultMessage = "invalid reference";
                break;
            // Pointer, handle and device-handle codes each get their own wording, so the message
            // shows which kind of reference the native side rejected.
            case PolyBusDllResult.InvalidPointer:
                resultMessage = "invalid pointer";
                break;
            case PolyBusDllResult.InvalidHandle:
                resultMessage = "invalid handle";
                break;
            case PolyBusDllResult.InvalidDeviceHandle:
                resultMessage = "invalid device handle";
                break;
            case PolyBusDllResult.InvalidDeviceApi:
                resultMessage = "invalid device api";
                break;
            case PolyBusDllResult.HidDeviceError:
                resultMessage = "hid device error";
                break;
            case PolyBusDllResult.SystemError:
                resultMessage = "system error";
                break;
            case PolyBusDllResult.NoMemory:
                resultMessage = "no memory";
                break;
            case PolyBusDllResult.NotEnoughMemory:
                resultMessage = "not enough memory";
                break;
            case PolyBusDllResult.AccessDenied:
                resultMessage = "access denied";
                break;
            case PolyBusDllResult.SharingViolation:
                resultMessage = "sharing violation";
                break;
            case PolyBusDllResult.Timeout:
                resultMessage = "timeout";
                break;
            // The BladeRunner codes are reported with their own names, keeping them
            // distinguishable from the generic protocol and I/O failures.
            case PolyBusDllResult.BladeRunnerNotSupported:
                resultMessage = "blade runner not supported";
                break;
            case PolyBusDllResult.BladeRunnerProtocolError:
                resultMessage = "blade runner protocol error";
                break;
            case PolyBusDllResult.BladeRunnerResultException:
                resultMessage = "blade runner result exception";
                break;
            case PolyBusDllResult.BladeRunnerBadVersion:
                resultMessage = "blade runner bad version";
                break;
            case PolyBusDllResult.BladeRunnerCancelled:
                resultMessage = "blade runner cancelled";
                break;
            case PolyBusDllResult.BladeRunnerCanRepeat:
                resultMessage = "blade runner can repeat";
                break;
            // HID read and write errors are described separately from the broader hid device error
            // above.
            case PolyBusDllResult.HidWriteError:
                resultMessage = "hid write error";
                break;
            case PolyBusDllResult.HidReadError:
                resultMessage = "hid read error";
                break;
            case PolyBusDllResult.IoSystemError:
                resultMessage = "io system error";
                break;
            case PolyBusDllResult.StdLibException:
                resultMessage = "stdlib exception";
                break;
            case PolyBusDllResult.QueueCancelled:
                resultMessage = "queue cancelled";
                break;
            case PolyBusDllResult.DeviceAlreadyExists:
                resultMessage = "device already exists";
                break;
            case PolyBusDllResult.DeviceNotConnected:
                resultMessage = "device not connected";
                break;
            case PolyBusDllResult.ServiceClosed:
                resultMessage = "service closed";
                break;
            // The JSON codes separate malformed text from a well-formed request or request list
            // that was rejected.
            case PolyBusDllResult.JsonSyntaxError:
                resultMessage = "json syntax error";
                break;
            case PolyBusDllResult.JsonInvalidRequestList:
                resultMessage = "json invalid request list";
                break;
            case PolyBusDllResult.JsonInvalidRequest:
                resultMessage = "json invalid request";
                break;
            // A C# enum variable can hold any integer, so a native code without a named member
            // lands here. The numeric value in the exception text still identifies it.
            default:
                resultMessage = "Unknown result";
                break;
        }

        // Only Success returns normally; every other code, named or not, throws.
        if (result != PolyBusDllResult.Success)
        {
            // The cast to int puts the raw code in the message even when the description is the
            // generic "Unknown result".
            throw new InvalidOperationException($"{message}, {resultMessage} ({(int)result})");
        }
    }
}
