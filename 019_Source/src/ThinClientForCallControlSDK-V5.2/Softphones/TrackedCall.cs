namespace CallControl.Softphones
{
    /// <summary>
    /// Represents a tracked call with SDK-generated GUID and system-native ID.
    /// </summary>
    public sealed class TrackedCall<TNativeId>
    {
        /// <summary>
        /// CallGuid is the SDK-generated identity. NativeId is the system-native id, and its type
        /// is chosen by the caller.
        /// </summary>
        public Guid CallGuid { get; }
        public TNativeId NativeId { get; }

        public TrackedCall(Guid callGuid, TNativeId nativeId)
        {
            CallGuid = callGuid;
            NativeId = nativeId;
        }
    }
}
