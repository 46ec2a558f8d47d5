namespace Peldera.BgLib
{
    public class ble_msg_attclient_attribute_found_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attclient_attribute_found.connection @brief Connection handle */
        public ushort chrdecl; /* @property ble_msg_attclient_attribute_found.chrdecl */
        public ushort value; /* @property ble_msg_attclient_attribute_found.value */
        /// <summary>
        /// A raw bitmask; the uuid length varies with the UUID format.
        /// </summary>
        public byte properties; /* @property ble_msg_attclient_attribute_found.properties */
        public byte[] uuid;        /* @property ble_msg_attclient_attribute_found.uuid */
    }
}
