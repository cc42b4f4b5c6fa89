// Stand-in for Cisco Jabber with its call-control add-in, which connects to the Jabber plugin's pipe
// "lorvofen_jabber_pipe": it names the headset it uses, reports its call and follows the plugin's commands.
using CallControl.Plugin.Jabber;

namespace Softphones;

public sealed class JabberAddIn(string device) : BinaryPipePeer<JabberMessage>("CiscoJabber", device)
{
    protected override Task<Stream> ConnectAsync(CancellationToken token) => ConnectClientAsync("lorvofen_jabber_pipe", token);

    protected override void OnConnected() =>
        Write(Message(MessageType.DeviceEvent, JabberCallState.DeviceChanged, DeviceState.SetActiveDevice, Device));

    protected override void Report(CallAction action) => Write(Message(MessageType.CallEvent, action switch
    {
        CallAction.Ring => JabberCallState.IncomingCall,
        CallAction.Dial => JabberCallState.OutgoingCall,
        CallAction.Answer => JabberCallState.AnsweredCall,
        CallAction.Hold => JabberCallState.HoldCall,
        CallAction.Resume => JabberCallState.ResumeCall,
        CallAction.Mute => JabberCallState.MuteOn,
        CallAction.Unmute => JabberCallState.MuteOff,
        _ => Ringing ? JabberCallState.RejectCall : JabberCallState.TerminateCall
    }, DeviceState.DeviceAdded, string.Empty));

    protected override void OnMessage(JabberMessage message)
    {
        Print($"plugin: {message.msgId} {message.state} {message.device} call {message.id}");
        if (message.msgId == MessageType.CallEvent)
        {
            Follow(message.state switch
            {
                JabberCallState.AcceptCall => CallAction.Answer,
                JabberCallState.TerminateCall or JabberCallState.RejectCall => CallAction.End,
                JabberCallState.HoldCall => CallAction.Hold,
                JabberCallState.ResumeCall => CallAction.Resume,
                JabberCallState.MuteOn => CallAction.Mute,
                JabberCallState.MuteOff => CallAction.Unmute,
                _ => null
            });
        }
    }

    private JabberMessage Message(MessageType type, JabberCallState state, DeviceState deviceState, string name) =>
        new(type, state, deviceState, CallId, name.Length > 0 ? $"usb#{name}" : string.Empty, name, string.Empty, new byte[64], new byte[64], 0);
}
