// Stand-in for Webex with its call-control add-in, which connects to the Webex plugin's pipe "plt_webex_pipe": it
// names the headset it uses, reports its call and follows the plugin's commands.
using CallControl.Plugin.Webex;

namespace Softphones;

public sealed class WebexAddIn(string device) : BinaryPipePeer<WebexMessage>("Webex", device)
{
    protected override Task<Stream> ConnectAsync(CancellationToken token) => ConnectClientAsync("plt_webex_pipe", token);

    protected override void OnConnected() =>
        Write(Message(WebexMessageType.DeviceEvent, WebexCallState.DeviceChanged, WebexDeviceState.SetActiveDevice, Device));

    protected override void Report(CallAction action) => Write(Message(WebexMessageType.CallEvent, action switch
    {
        CallAction.Ring => WebexCallState.IncomingCall,
        CallAction.Dial => WebexCallState.OutgoingCall,
        CallAction.Answer => WebexCallState.AnsweredCall,
        CallAction.Hold => WebexCallState.HoldCall,
        CallAction.Resume => WebexCallState.ResumeCall,
        CallAction.Mute => WebexCallState.MuteOn,
        CallAction.Unmute => WebexCallState.MuteOff,
        _ => Ringing ? WebexCallState.RejectCall : WebexCallState.TerminateCall
    }, WebexDeviceState.DeviceAdded, string.Empty));

    protected override void OnMessage(WebexMessage message)
    {
        Print($"plugin: {message.messageType} {message.callState} {message.deviceState} {message.deviceSerialNumber} call {message.callId}");
        if (message.messageType == WebexMessageType.CallEvent)
        {
            Follow(message.callState switch
            {
                WebexCallState.AcceptCall => CallAction.Answer,
                WebexCallState.TerminateCall or WebexCallState.RejectCall => CallAction.End,
                WebexCallState.HoldCall => CallAction.Hold,
                WebexCallState.ResumeCall => CallAction.Resume,
                WebexCallState.MuteOn => CallAction.Mute,
                WebexCallState.MuteOff => CallAction.Unmute,
                _ => null
            });
        }
    }

    private WebexMessage Message(WebexMessageType type, WebexCallState state, WebexDeviceState deviceState, string name) => new()
    {
        messageType = type,
        callState = state,
        deviceState = deviceState,
        callId = CallId,
        deviceSerialNumber = string.Empty,
        callerName = name,
        callerNumber = string.Empty,
        option = new byte[64],
        value = new byte[64]
    };
}
