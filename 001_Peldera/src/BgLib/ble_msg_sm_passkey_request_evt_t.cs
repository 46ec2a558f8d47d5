namespace Peldera.BgLib
{
    public class ble_msg_sm_passkey_request_evt_t: Event
    {
        /// <summary>
        /// Reply with this same handle so the passkey reaches the right bond.
        /// </summary>
        public byte handle;        /* @property ble_msg_sm_passkey_request.handle @brief Bonding handle */
    }
}
