namespace Peldera.BgLib
{
    public class ble_msg_connection_status_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_connection_status.connection @brief Connection handle */
        /// <summary>
        /// Tells which fields are present, so check its bits before trusting address, timings or
        /// bonding.
        /// </summary>
        public byte flags; /* @property ble_msg_connection_status.flags @brief Bit mask that indicates what data is included in this event */
        public Address address; /* @property ble_msg_connection_status.address @brief Remote device address */
        public byte address_type; /* @property ble_msg_connection_status.address_type @brief Remote device address type */
        public ushort conn_interval; /* @property ble_msg_connection_status.conn_interval @brief Current connection interval */
        public ushort timeout; /* @property ble_msg_connection_status.timeout @brief Current supervision timeout */
        public ushort latency; /* @property ble_msg_connection_status.latency @brief Current slave latency */
        /// <summary>
        /// A bond handle, not a yes or no flag for bonding.
        /// </summary>
        public byte bonding; /* @property ble_msg_connection_status.bonding @brief Bonding handle if devices has bonded */
    }
}
