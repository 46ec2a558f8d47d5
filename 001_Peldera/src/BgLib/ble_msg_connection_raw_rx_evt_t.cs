namespace Peldera.BgLib
{
    public class ble_msg_connection_raw_rx_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_connection_raw_rx.connection @brief Connection handle */
        /// <summary>
        /// Unparsed link data whose length varies, so use data.Length.
        /// </summary>
        public byte[] data; /* @property ble_msg_connection_raw_rx.data @brief Received data */
    }
}
