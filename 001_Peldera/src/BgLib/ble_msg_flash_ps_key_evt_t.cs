namespace Peldera.BgLib
{
    public class ble_msg_flash_ps_key_evt_t: Event
    {
        public ushort key; /* @property ble_msg_flash_ps_key.key @brief Stored item ID or PSTore Key */
        /// <summary>
        /// The length varies with each key, so read value.Length.
        /// </summary>
        public byte[] value; /* @property ble_msg_flash_ps_key.value @brief Stored value for the key */
    }
}
