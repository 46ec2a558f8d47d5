using System;

namespace Peldera.BgLib
{
    public class ble_msg_attclient_attribute_value_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attclient_attribute_value.connection @brief Connection handle */
        public ushort atthandle; /* @property ble_msg_attclient_attribute_value.atthandle @brief Characteristic handle */
        /// <summary>
        /// A raw byte that is not decoded here; the value length varies, so read value.Length.
        /// </summary>
        public byte type; /* @property ble_msg_attclient_attribute_value.type @brief Attribute value type */
        public byte[] value; /* @property ble_msg_attclient_attribute_value.value @brief Value of attribute */
    }
}
