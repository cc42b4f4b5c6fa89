/*
 * Call and mute commands sent to a plugin picked by its Guid. Every call command, reject included,
 * takes the plugin Guid first and then the call Guid.
 */
namespace CallControl.Softphones;

public interface ISoftphonePluginsCommands
{
    void SetMute(Guid pluginId, bool isMuted);
    void AnswerCall(Guid pluginId, Guid callId);
    void EndCall(Guid pluginId, Guid callId);
    void HoldCall(Guid pluginId, Guid callId);
    void Flash(Guid pluginId, Guid callId);
    void ResumeCall(Guid pluginId, Guid callId);

    void RejectCall(Guid pluginId, Guid callId);

}
