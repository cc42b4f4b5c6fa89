namespace CallControl.Plugin.Jabber
{
    /// <summary>
    /// The call state or call command carried by a <see cref="JabberMessage"/> of kind <see cref="MessageType.CallEvent"/>.
    /// </summary>
    public enum JabberCallState
    {
        IncomingCall,
        OutgoingCall,
        AcceptCall,
        RejectCall,
        TerminateCall,
        AnsweredCall,
        InsertCall,
        MuteOn,
        MuteOff,
        HoldCall,
        ResumeCall,
        DeviceChanged
    }
}
