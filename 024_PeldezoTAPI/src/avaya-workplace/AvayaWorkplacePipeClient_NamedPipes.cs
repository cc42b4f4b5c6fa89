/*
 * Gives the base class a named-pipe connection to a local pipe whose name is the prefix plus the
 * current user name. The connection is created on the first request and reused until
 * InvalidateStream disposes it.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.AvayaWorkplace;

public class AvayaWorkplacePipeClient : AvayaWorkplacePipeClientBase
{
  private const string AvayaPipeNamePrefix = "AvayaCSDK-";

  private readonly string pipeName;
  private readonly ILogger<AvayaWorkplacePipeClient> logger;

  private NamedPipeClientStream? pipeClient;

  public AvayaWorkplacePipeClient(ILoggerFactory lf) : base(lf)
  {
    logger = lf.CreateLogger<AvayaWorkplacePipeClient>();
    var cuid = Environment.UserName;
    pipeName = AvayaPipeNamePrefix + cuid;
    logger.LogInformation("AvayaWorkplacePipeClient initialized with pipe name: {PipeName}", pipeName);
  }

  public override async Task<Stream?> GetConnectedStreamAsync(CancellationToken ct)
  {
    if (pipeClient == null)
    {
      logger.LogInformation("Attempting to connect to AvayaWorkplace pipe server: {PipeName}", pipeName);
      // "." selects the local machine; CurrentUserOnly and Asynchronous allow cancellable,
      // non-blocking reads.
      pipeClient = new NamedPipeClientStream(
        ".",
        pipeName,
        PipeDirection.InOut,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
      // If ConnectAsync fails or is cancelled, pipeClient still holds the unconnected instance;
      // the base loop's InvalidateStream call disposes it, so the next attempt starts fresh.
      await pipeClient.ConnectAsync(ct);
    }
    return pipeClient;
  }

  public override void InvalidateStream()
  {
    pipeClient?.Dispose();
    pipeClient = null;
  }
}
