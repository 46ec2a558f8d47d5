namespace Peldera.BgLib
{
    public class ble_msg_system_endpoint_watermark_tx_evt_t: Event
    {
        public byte endpoint; /* @property ble_msg_system_endpoint_watermark_tx.endpoint @brief End point which triggered the event */
        /// <summary>
        /// Treat this as a flag: test it for nonzero rather than for one.
        /// </summary>
        public byte data; /* @property ble_msg_system_endpoint_watermark_tx.data @brief Set to nonzero if space is available */
    }
}
