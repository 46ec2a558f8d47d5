namespace Peldera.BgLib
{
    public class ble_msg_test_phy_end_rsp_t: Response
    {
        /// <summary>
        /// The ushort type limits this count to the range 0 to 65535.
        /// </summary>
        public ushort counter; /* @property ble_msg_test_phy_end_rsp.counter @brief Number of successfully received packets after last ble_cmd_test_phy_rx command */
    }
}
