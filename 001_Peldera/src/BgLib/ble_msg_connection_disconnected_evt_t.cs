namespace Peldera.BgLib
{
    public class ble_msg_connection_disconnected_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_connection_disconnected.connection @brief Connection handle */
        /// <summary>
        /// Explains why the link dropped; it is not the result of a command.
        /// </summary>
        public ErrorCode reason; /* @property ble_msg_connection_disconnected.reason @brief Disconnection reason */
    }
}
