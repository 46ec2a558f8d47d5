namespace Peldera.BgLib
{
    public class ble_msg_attclient_group_found_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attclient_group_found.connection @brief Connection handle */
        /// <summary>
        /// start and end are inclusive, so a group spanning 0x0001 to 0x0005 holds five handles.
        /// </summary>
        public ushort start; /* @property ble_msg_attclient_group_found.start @brief First attribute handle of the group */
        public ushort end; /* @property ble_msg_attclient_group_found.end @brief Last attribute handle of the group */
        /// <summary>
        /// The length varies: BLE UUIDs are 2 or 16 bytes.
        /// </summary>
        public byte[] uuid;        /* @property ble_msg_attclient_group_found.uuid @brief UUID of the group */
    }
}
