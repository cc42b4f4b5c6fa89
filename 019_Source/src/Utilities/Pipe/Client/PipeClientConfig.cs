/*
 * Holds the pipe client's settings: ClientName is used only for validation and logging, ServerName
 * "." means the local machine, and a null ReconnectionDelayMilliseconds reconnects without
 * waiting.
 */
using System.IO.Pipes;

namespace CallControl.Utilities.Pipe.Client
{
    public sealed class PipeClientConfig
    {
        public required string ClientName { get; init; }
        public required string PipeName { get; init; }
        public string ServerName { get; init; } = ".";
        public PipeDirection Direction { get; init; } = PipeDirection.InOut;
        public int? ReconnectionDelayMilliseconds { get; init; }
        public PipeOptions Options { get; init; } = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
    }
}
