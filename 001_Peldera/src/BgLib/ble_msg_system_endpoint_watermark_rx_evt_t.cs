namespace Peldera.BgLib
{
    public class ble_msg_system_endpoint_watermark_rx_evt_t: Event
    {
        public byte endpoint; /* @property ble_msg_system_endpoint_watermark_rx.endpoint @brief End point which triggered the event */
        /// <summary>
        /// Treat this as a flag: test it for nonzero rather than for one.
        /// </summary>
        public byte data; /* @property ble_msg_system_endpoint_watermark_rx.data @brief Set to nonzero if data is available */
    }
}
