namespace CallControl.Plugin.AvayaOneXAgent
{
    /// <summary>
    /// The call events that the AvayaOneXAgent proxy reports to the plugin, as the <c>state</c> of an <see cref="AvayaOneXAgentMessage"/>.
    /// </summary>
    public enum AvayaOneXAgentCallEventState
    {
        IncomingCall,
        OutgoingCall,
        TerminateCall,
        AnsweredCall,
        MuteOnCall,
        MuteOffCall,
        HoldCall,
        ResumeCall,
        DeviceConnected,
        InsertCall
    }
}
