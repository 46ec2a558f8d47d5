using System;

namespace Peldera.BgLib
{
    public class ble_msg_attributes_user_read_request_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attributes_user_read_request.connection @brief Connection handle */
        public ushort handle; /* @property ble_msg_attributes_user_read_request.handle @brief Attribute handle */
        /// <summary>
        /// The reply data starts at this offset into the attribute value.
        /// </summary>
        public ushort offset; /* @property ble_msg_attributes_user_read_request.offset @brief Value offset */
        /// <summary>
        /// The reply must fit in maxsize bytes, and a byte caps that at 255.
        /// </summary>
        public byte maxsize;  /* @property ble_msg_attributes_user_read_request.maxsize @brief Maximum value size */
    }
}
