namespace Peldera.BgLib
{
    public class ble_msg_sm_smp_data_evt_t: Event
    {
        public byte handle; /* @property ble_msg_sm_smp_data.handle @brief Bonding handle */
        /// <summary>
        /// Collect data across events until packet is 1, then process the whole.
        /// </summary>
        public byte packet; /* @property ble_msg_sm_smp_data.packet @brief SMP packet - 1: Last packet, 0: More data */
        public byte[] data;       /* @property ble_msg_sm_smp_data.data @brief SMP data */
    }
}
