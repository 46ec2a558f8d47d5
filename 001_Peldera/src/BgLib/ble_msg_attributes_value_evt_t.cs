namespace Peldera.BgLib
{
    public class ble_msg_attributes_value_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attributes_value.connection @brief Connection handle */
        /// <summary>
        /// A raw byte; this class does not decode it.
        /// </summary>
        public byte reason; /* @property ble_msg_attributes_value.reason @brief Reason of value change */
        public ushort handle; /* @property ble_msg_attributes_value.handle @brief Handle of attribute which was modified */
        /// <summary>
        /// offset plus value.Length gives the end of the changed span, e.g. 4 + 3 = 7.
        /// </summary>
        public ushort offset; /* @property ble_msg_attributes_value.offset @brief Offset of data */
        public byte[] value;  /* @property ble_msg_attributes_value.value @brief Value of attribute*/
    }
}
