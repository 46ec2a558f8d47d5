namespace Peldera.BgLib
{
    public class ble_msg_attclient_find_information_found_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attclient_find_information_found.connection @brief Connection handle */
        public ushort chrhandle; /* @property ble_msg_attclient_find_information_found.chrhandle @brief Characteristic handle */
        /// <summary>
        /// The length varies: 2 or 16 bytes in BLE, so use uuid.Length.
        /// </summary>
        public byte[] uuid; /* @property ble_msg_attclient_find_information_found.uuid @brief UUID of the characteristic */
    }
}
