// Stand-in for the monitor-control kit's logging library (IXVEVO.ExternalControl.Log): ILogger.
using System;
using System.Diagnostics.Tracing;

namespace IXVEVO.ExternalControl.Log
{
    public interface ILogger
    {
        void WriteLog(EventLevel level, string message);
        void LogException(Exception exception);
    }
}
