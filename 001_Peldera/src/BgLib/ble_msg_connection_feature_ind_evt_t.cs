namespace Peldera.BgLib
{
    public class ble_msg_connection_feature_ind_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_connection_feature_ind.connection @brief Connection handle */
        /// <summary>
        /// Test individual bits; the byte count comes from the event.
        /// </summary>
        public byte[] features; /* @property ble_msg_connection_feature_ind.features @brief Bit mask for the features supported by remote device */
    }
}
