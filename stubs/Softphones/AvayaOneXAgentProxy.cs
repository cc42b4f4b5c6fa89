// Stand-in for Avaya one-X Agent together with the AvayaOneXAgentProxy that links it to the app: it serves the pipe
// "lens_cc_app_avaya_one_x_agent_pipe" that the plugin connects to, reports the agent's call and follows the
// plugin's commands.
using System.IO.Pipes;
using CallControl.Plugin.AvayaOneXAgent;

namespace Softphones;

public sealed class AvayaOneXAgentProxy(string device) : BinaryPipePeer<AvayaOneXAgentMessage>("OneXAgentUI", device)
{
    protected override async Task<Stream> ConnectAsync(CancellationToken token)
    {
        var server = new NamedPipeServerStream("lens_cc_app_avaya_one_x_agent_pipe", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync(token);
        return server;
    }

    protected override void Report(CallAction action) => Write(new AvayaOneXAgentMessage(action switch
    {
        CallAction.Ring => AvayaOneXAgentCallEventState.IncomingCall,
        CallAction.Dial => AvayaOneXAgentCallEventState.OutgoingCall,
        CallAction.Answer => AvayaOneXAgentCallEventState.AnsweredCall,
        CallAction.Hold => AvayaOneXAgentCallEventState.HoldCall,
        CallAction.Resume => AvayaOneXAgentCallEventState.ResumeCall,
        CallAction.Mute => AvayaOneXAgentCallEventState.MuteOnCall,
        CallAction.Unmute => AvayaOneXAgentCallEventState.MuteOffCall,
        _ => AvayaOneXAgentCallEventState.TerminateCall
    }, CallId));

    protected override void OnMessage(AvayaOneXAgentMessage message)
    {
        Print($"plugin: {message.CommandState} call {message.value}");
        Follow(message.CommandState switch
        {
            AvayaOneXAgentCallCommandState.AcceptCall => CallAction.Answer,
            AvayaOneXAgentCallCommandState.TerminateCall => CallAction.End,
            AvayaOneXAgentCallCommandState.HoldCall => CallAction.Hold,
            AvayaOneXAgentCallCommandState.ResumeCall => CallAction.Resume,
            AvayaOneXAgentCallCommandState.MuteOnCall => CallAction.Mute,
            AvayaOneXAgentCallCommandState.MuteOffCall => CallAction.Unmute,
            _ => null
        });
    }
}
