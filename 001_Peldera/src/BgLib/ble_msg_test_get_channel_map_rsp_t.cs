namespace Peldera.BgLib
{
    public class ble_msg_test_get_channel_map_rsp_t: Response
    {
        /// <summary>
        /// The length is set by the module, so do not assume a fixed array size.
        /// </summary>
        public byte[] channel_map; /* @property ble_msg_test_get_channel_map_rsp.channel_map @brief Blocked channel map array */
    }
}
