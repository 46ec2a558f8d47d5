namespace Peldera.BgLib
{
    public class ble_msg_sm_bonding_fail_evt_t: Event
    {
        public byte handle; /* @property ble_msg_sm_bonding_fail.handle @brief Bonding handle */
        /// <summary>
        /// A ushort rather than an ErrorCode, unlike other results, so compare it numerically.
        /// </summary>
        public ushort result; /* @property ble_msg_sm_bonding_fail.result @brief Result code - 0: success, non-zero: an error occurred */
    }
}
