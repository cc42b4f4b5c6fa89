/*
 * Defines an 8-byte interop message: a signed state code and an unsigned value, laid out in order
 * with one-byte packing so there is no padding.
 */
using System.Runtime.InteropServices;

namespace CallControl.Plugin.AvayaOneXAgent
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AvayaOneXAgentMessage
    {
        public int state;
        public uint value;

        public AvayaOneXAgentMessage(AvayaOneXAgentCallCommandState commandState, uint callId)
        {
            state = (int)commandState;
            value = callId;
        }

        public AvayaOneXAgentMessage(AvayaOneXAgentCallEventState eventState, uint eventValue)
        {
            state = (int)eventState;
            value = eventValue;
        }

        /// <summary>
        /// Both properties read the same field, and neither records which enum filled it.
        /// </summary>
        public readonly AvayaOneXAgentCallEventState EventState => (AvayaOneXAgentCallEventState)state;
        public readonly AvayaOneXAgentCallCommandState CommandState => (AvayaOneXAgentCallCommandState)state;
    }
}
