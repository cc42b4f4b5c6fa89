using IXVEVO.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore
{
    /// <summary>
    ///     Event arguments that capture a change of connection state for a <see cref="HP.ExternalDisplayControl.Enumerations.DeviceType">device type</see>.
    /// </summary>
    public sealed class DeviceStateChangeEvent
    {
        /// <summary>
        ///     The type of device that the status change is associated with.
        /// </summary>
        public DeviceType Type { get; }

        /// <summary>
        ///     The status that the device changed to.
        /// </summary>
        public ConnectionStatus Connection { get; }

        /// <summary>
        ///     Creates a new instance of the <see cref="DeviceStateChangeEvent">Device State Change Event Arguments</see> class.
        /// </summary>
        /// <param name="type">The device type that the state change event occurred on.</param>
        /// <param name="connection">The connection status that the device is now in.</param>
        public DeviceStateChangeEvent(DeviceType type, ConnectionStatus connection)
        {
            Type = type;
            Connection = connection;
        }

        /// <summary>
        /// Value equality on both fields, so events with the same type and status compare equal. A
        /// null or foreign object gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            DeviceStateChangeEvent? other = obj as DeviceStateChangeEvent;
            return other != null && Type == other.Type && Connection == other.Connection;
        }

        /// <summary>
        /// Kept consistent with Equals. unchecked lets the multiply wrap instead of throwing. For
        /// example, Type 2 and Connection 1 give 794 ^ 1 = 795.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return (((int)Type) * 397) ^ ((int)Connection);
            }
        }
    }
}
