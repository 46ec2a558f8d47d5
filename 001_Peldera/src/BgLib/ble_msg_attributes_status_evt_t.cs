using System;

namespace Peldera.BgLib
{
    public class ble_msg_attributes_status_evt_t: Event
    {
        public ushort handle; /* @property ble_msg_attributes_status.handle @brief Attribute handle */
        /// <summary>
        /// A raw bitmask, so test individual bits instead of comparing whole values.
        /// </summary>
        public byte flags;        /* @property ble_msg_attributes_status.flags @brief Attribute status flags */
    }
}
