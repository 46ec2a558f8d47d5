namespace Peldera.BgLib
{
    public class ble_msg_system_debug_evt_t: Event
    {
        /// <summary>
        /// Free-form bytes; this class defines no layout for them.
        /// </summary>
        public byte[] data; /* @property ble_msg_system_debug.data @brief Debug data */
    }
}
