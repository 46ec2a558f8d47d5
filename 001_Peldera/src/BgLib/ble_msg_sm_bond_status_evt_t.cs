namespace Peldera.BgLib
{
    public class ble_msg_sm_bond_status_evt_t: Event
    {
        public byte bond; /* @property ble_msg_sm_bond_status.bond @brief Bond handle*/
        public byte keysize; /* @property ble_msg_sm_bond_status.keysize @brief Encryption key size */
        public byte mitm; /* @property ble_msg_sm_bond_status.mitm @brief set to nonzero if man-in-the-middle protection has been used */
        /// <summary>
        /// keys is a bitmask; mitm is a flag, so test it for nonzero.
        /// </summary>
        public byte keys; /* @property ble_msg_sm_bond_status.keys @brief Bond data available (bitmask) */
    }
}
