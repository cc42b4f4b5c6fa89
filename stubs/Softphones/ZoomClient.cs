// Stand-in for the Zoom client, which the Zoom SDK library connects to (here the library's stand-in, stubs/ZoomSdk,
// over the Unix socket of env ZOOM_SDK_CHANNEL, else /tmp/zoom_sdk_channel): it tells the library its version,
// names its headset when asked, reports its call as audio events and follows the plugin's audio commands.
using System.Net.Sockets;
using CallControl.Plugin.Zoom;

namespace Softphones;

public sealed class ZoomClient(string device) : SoftphonePeer("Zoom", device)
{
    private readonly object writeLock = new();
    private StreamWriter? channel;

    protected override bool ReportsRequestedMute => true;

    public override async Task RunAsync(CancellationToken token)
    {
        var path = Environment.GetEnvironmentVariable("ZOOM_SDK_CHANNEL") is { Length: > 0 } configured ? configured : "/tmp/zoom_sdk_channel";
        File.Delete(path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(1);
        while (!token.IsCancellationRequested)
        {
            using var socket = await listener.AcceptAsync(token);
            await using var stream = new NetworkStream(socket);
            using var reader = new StreamReader(stream);
            channel = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            Print("the Zoom SDK library connected");
            Write($"version {typeof(ZoomClient).Assembly.GetName().Version}");
            while (await reader.ReadLineAsync(token) is { } line)
            {
                OnLine(line);
            }

            channel = null;
            Print("the Zoom SDK library went away");
        }
    }

    protected override void Report(CallAction action) => Event(action switch
    {
        CallAction.Ring => ZoomAudioCmdData.ZoomAudio_RING_ON,
        CallAction.Dial or CallAction.Answer => ZoomAudioCmdData.ZoomAudio_HOOK_OFF,
        CallAction.Hold => ZoomAudioCmdData.ZoomAudio_HOLD,
        CallAction.Resume => ZoomAudioCmdData.ZoomAudio_UNHOLD,
        CallAction.Mute => ZoomAudioCmdData.ZoomAudio_MUTE,
        CallAction.Unmute => ZoomAudioCmdData.ZoomAudio_UNMUTE,
        _ => ZoomAudioCmdData.ZoomAudio_HOOK_ON
    });

    private void OnLine(string line)
    {
        Print($"plugin: {line}");
        if (!line.StartsWith("cmd ", StringComparison.Ordinal) || !int.TryParse(line[4..], out var number))
        {
            return;
        }

        var command = (ZoomAudioCmdData)number;
        if (command == ZoomAudioCmdData.ZoomAudio_GETDEVNAME)
        {
            Event(command, Device);
            return;
        }

        Follow(command switch
        {
            ZoomAudioCmdData.ZoomAudio_HOOK_OFF when Ringing => CallAction.Answer,
            ZoomAudioCmdData.ZoomAudio_HOOK_ON => CallAction.End,
            ZoomAudioCmdData.ZoomAudio_HOLD => CallAction.Hold,
            ZoomAudioCmdData.ZoomAudio_UNHOLD => CallAction.Resume,
            ZoomAudioCmdData.ZoomAudio_MUTE => CallAction.Mute,
            ZoomAudioCmdData.ZoomAudio_UNMUTE => CallAction.Unmute,
            _ => null
        });
    }

    private void Event(ZoomAudioCmdData audioEvent, string deviceName = "") =>
        Write($"event {(int)audioEvent} {deviceName}".TrimEnd());

    private void Write(string line)
    {
        lock (writeLock)
        {
            try
            {
                channel?.WriteLine(line);
            }
            catch (IOException e)
            {
                Print($"not sent: {e.Message}");
            }
        }
    }
}
