// Stand-in for Avaya Workplace and its client SDK's pipe "AvayaCSDK-<user name>", which the Avaya Workplace plugin
// connects to: it takes the plugin's registration and JSON call requests (each ended by a NUL), answers them with the
// call's new state and reports the user's calls as call updated events.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallControl.Plugin.AvayaWorkplace;

namespace Softphones;

public sealed class AvayaWorkplaceSdk(string device) : SoftphonePeer("Avaya Workplace", device)
{
    private const string Vendor = "vnd.avaya.clientresources.";
    private const ulong TIOCOUTQ = 0x5411;
    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly object writeLock = new();
    private bool muted;
    private NamedPipeServerStream? pipe;

    public override async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await using var server = new NamedPipeServerStream($"AvayaCSDK-{Environment.UserName}", PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync(token);
            pipe = server;
            Print("the plugin connected");
            var buffer = new byte[4096];
            var pending = new StringBuilder();
            int read;
            while ((read = await server.ReadAsync(buffer, token)) > 0)
            {
                pending.Append(Encoding.UTF8.GetString(buffer, 0, read));
                var text = pending.ToString();
                var end = text.LastIndexOf('\0');
                pending.Remove(0, end + 1);
                foreach (var request in text[..Math.Max(end, 0)].Split('\0', StringSplitOptions.RemoveEmptyEntries))
                {
                    OnRequest(request);
                }
            }

            pipe = null;
            Print("the plugin went away");
        }
    }

    protected override void Report(CallAction action)
    {
        muted = action == CallAction.Mute || (muted && action is not (CallAction.Unmute or CallAction.Ring or CallAction.Dial));
        Send(new AvayaResponse { UpdatedEvent = new CallUpdatedEvent { Call = Call(action) } });
    }

    private void OnRequest(string json)
    {
        Print($"plugin: {json}");
        using var request = JsonDocument.Parse(json);
        var property = request.RootElement.EnumerateObject().FirstOrDefault();
        var data = property.Value;
        var transactionId = data.TryGetProperty("transactionId", out var id) ? id.GetString() : null;
        switch (property.Name.Replace(Vendor, string.Empty))
        {
            case "RegisterRequest.v1":
                Send(new AvayaResponse { TransactionId = transactionId, RegisterResponse = new RegisterResponseData { TransactionId = transactionId } });
                break;
            case "call.AcceptRequest.v1":
                Answer(CallAction.Answer, transactionId, call => new AvayaResponse { AcceptedEvent = call });
                break;
            case "call.HoldRequest.v1":
                var held = data.GetProperty("held").GetString() == "true";
                Answer(held ? CallAction.Hold : CallAction.Resume, transactionId, call => new AvayaResponse { HoldEvent = call });
                break;
            case "call.MuteRequest.v1":
                muted = data.GetProperty("muted").GetString() == "true";
                Answer(muted ? CallAction.Mute : CallAction.Unmute, transactionId, call => new AvayaResponse { MuteEvent = call });
                break;
            case "call.TerminateRequest.v1":
                Follow(CallAction.End);
                break;
            default:
                Send(new AvayaResponse { TransactionId = transactionId, Error = new ErrorResponse { ErrorCode = "NOT_SUPPORTED", ErrorDescription = property.Name } });
                break;
        }
    }

    /// <summary>Makes the change that the plugin asked for and answers with the call's new state.</summary>
    private void Answer(CallAction action, string? transactionId, Func<CallUpdatedEvent, AvayaResponse> response)
    {
        if (CallId == 0)
        {
            return;
        }

        var call = new CallUpdatedEvent { Call = Call(action) };
        Print($"call {CallId}: {action}");
        var answer = response(call);
        answer.TransactionId = transactionId;
        Send(answer);
    }

    /// <summary>The bytes sent on the pipe's socket that the plugin has not read yet.</summary>
    private static int Unread(NamedPipeServerStream pipe) =>
        ioctl((int)pipe.SafePipeHandle.DangerousGetHandle(), TIOCOUTQ, out int queued) == 0 ? queued : 0;

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, ulong request, out int value);

    private AvayaCallInfo Call(CallAction action) => new()
    {
        CallId = CallId.ToString(),
        CallState = action switch
        {
            CallAction.Ring => "alerting",
            CallAction.Hold => "held",
            CallAction.Resume => "resume",
            CallAction.Mute => "muted",
            CallAction.Unmute => "unmuted",
            CallAction.End => "ended",
            _ => "established"
        },
        Muted = muted ? "true" : "false",
        RemotePartyNumber = "1001"
    };

    private void Send(AvayaResponse response)
    {
        lock (writeLock)
        {
            try
            {
                pipe?.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, JsonOptions) + "\0"));
                pipe?.Flush();

                // The plugin reads one message at a time, as a Windows message-mode pipe delivers them; a Unix socket
                // joins messages sent together, so the stand-in sends the next one only when the plugin has read this one.
                for (var waited = 0; pipe is { IsConnected: true } && Unread(pipe) > 0 && waited < 5000; waited += 5)
                {
                    Thread.Sleep(5);
                }
            }
            catch (IOException e)
            {
                Print($"not sent: {e.Message}");
            }
        }
    }
}
