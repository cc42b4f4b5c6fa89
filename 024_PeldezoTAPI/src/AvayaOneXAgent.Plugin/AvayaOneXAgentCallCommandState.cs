namespace CallControl.Plugin.AvayaOneXAgent
{
    /// <summary>
    /// The commands that the plugin sends to the AvayaOneXAgent proxy, as the <c>state</c> of an <see cref="AvayaOneXAgentMessage"/>.
    /// </summary>
    public enum AvayaOneXAgentCallCommandState
    {
        AcceptCall,
        TerminateCall,
        MuteOnCall,
        MuteOffCall,
        HoldCall,
        ResumeCall,
        DeviceConnected,
        DeviceDisconnected
    }
}
