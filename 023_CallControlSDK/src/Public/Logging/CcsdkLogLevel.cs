/*
 * Log levels numbered zero to three in rising severity, from Debug up to Error.
 */
namespace CallControlSDK;

public enum CcsdkLogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
