/*
 * Holds the pipe server's settings: MaxInstances 1 allows a single pipe instance of this name,
 * TransmissionMode defaults to Byte, and the default options limit access to the current user with
 * asynchronous I/O.
 */
using System.IO.Pipes;

namespace CallControl.Utilities.Pipe.Server
{
    public sealed class PipeServerConfig
    {
        public required string ServerName { get; init; }
        public required string PipeName { get; init; }
        public required string MutexName { get; init; }

        public PipeDirection Direction { get; init; } = PipeDirection.InOut;
        public int MaxInstances { get; init; } = 1;
        public PipeTransmissionMode TransmissionMode { get; init; }
        public PipeOptions Options { get; init; } = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
    }
}
