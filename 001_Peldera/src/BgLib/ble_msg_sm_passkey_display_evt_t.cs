namespace Peldera.BgLib
{
    public class ble_msg_sm_passkey_display_evt_t: Event
    {
        public byte handle; /* @property ble_msg_sm_passkey_display.handle @brief Bonding handle */
        /// <summary>
        /// Show it padded to six digits, e.g. 42 is displayed as 000042.
        /// </summary>
        public uint passkey;  /* @property ble_msg_sm_passkey_display.passkey @brief Passkey */
    }
}
