namespace CallControl.Plugin.Webex
{
    /// <summary>
    /// The call state or call command carried by a <see cref="WebexMessage"/> of kind <see cref="WebexMessageType.CallEvent"/>.
    /// </summary>
    public enum WebexCallState
    {
        IncomingCall,
        OutgoingCall,
        AcceptCall,
        RejectCall,
        TerminateCall,
        AnsweredCall,
        MuteOn,
        MuteOff,
        HoldCall,
        ResumeCall,
        DeviceChanged,
        CallEnded,
        DTMFKey
    }
}
