using CallControl.Plugin.Zoom;
using Microsoft.Extensions.Logging.Abstractions;

namespace CallControlApp.Tests.Plugins;

/// <summary>
/// What the Zoom plugin makes of Zoom's audio events: "X" is an event of Zoom's SDK channel, "+X" a command that the
/// plugin sends, "~X" the end of the plugin's back-off for X.
/// </summary>
public class ZoomCallStateMachineTests
{
    /// <summary>
    /// Each row: events and "~" steps each give one word of callEvents in order; "+" commands give
    /// none. For example, "RING_ON HOOK_ON" gives "Ringing CallEnded".
    /// </summary>
    [Theory]
    [InlineData("RING_ON HOOK_OFF HOOK_ON ~HOOK_OFF", "Ringing CallAccepted HookOffBackoff CallEnded")]
    [InlineData("HOOK_OFF HOOK_ON HOOK_ON_FAILED HOOK_OFF", "OutgoingCallStarted HookOffBackoff EndCallConfirmationShowed RecreateCall")]
    [InlineData("RING_ON HOOK_OFF +HOOK_ON HOOK_ON HOOK_OFF ~HOOK_ON HOOK_OFF", "Ringing CallAccepted CallEnded Ignore Ignore OutgoingCallStarted")]
    [InlineData("RING_ON HOOK_ON", "Ringing CallEnded")]
    [InlineData("HOOK_OFF RING_ON HOOK_OFF", "OutgoingCallStarted Ringing CallAcceptedOrDeclined")]
    [InlineData("HOOK_OFF HOLD UNHOLD MUTE MUTE UNMUTE", "OutgoingCallStarted Hold Resume Muted Ignore UnMuted")]
    [InlineData("HOLD HOOK_ON", "Unregistered AllCallsEnded")]
    public void ZoomEventsMakeTheCallsEvents(string zoomEvents, string callEvents)
    {
        var machine = new ZoomCallStateMachine(NullLoggerFactory.Instance);
        var results = new List<string>();
        foreach (var step in zoomEvents.Split(' '))
        {
            // After its prefix is stripped, the step must name a ZoomAudioCmdData member.
            // Otherwise Enum.Parse throws, and so does an empty step from a doubled space.
            var audio = Enum.Parse<ZoomAudioCmdData>("ZoomAudio_" + step.TrimStart('+', '~'));
            if (step[0] == '+')
            {
                machine.RegisterCommand(audio);
            }
            else
            {
                results.Add((step[0] == '~' ? machine.ProcessSyntheticEvent(audio) : machine.ProcessEvent(audio)).ToString());
            }
        }

        Assert.Equal(callEvents, string.Join(' ', results));
    }

    [Fact]
    public void MuteAndHoldCommandsGoOnlyWhereZoomTakesThem()
    {
        var machine = new ZoomCallStateMachine(NullLoggerFactory.Instance);
        // No call yet, so mute is not taken. After HOOK_OFF it is. Once MUTE is seen, a second
        // mute is not.
        Assert.False(machine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_MUTE));

        machine.ProcessEvent(ZoomAudioCmdData.ZoomAudio_HOOK_OFF);
        Assert.True(machine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_MUTE));
        machine.ProcessEvent(ZoomAudioCmdData.ZoomAudio_MUTE);
        Assert.False(machine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_MUTE));

        // Zoom stays on hold for a second after a hold, and the plugin's back-off says when it has passed.
        Assert.True(machine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOLD));
        machine.ProcessEvent(ZoomAudioCmdData.ZoomAudio_HOLD);
        Assert.False(machine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_UNHOLD));
        machine.ProcessSyntheticEvent(ZoomAudioCmdData.ZoomAudio_HOLD);
        Assert.True(machine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_UNHOLD));

        // Reset drops the call, so even unmute is refused.
        machine.Reset();
        Assert.False(machine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_UNMUTE));
    }
}
