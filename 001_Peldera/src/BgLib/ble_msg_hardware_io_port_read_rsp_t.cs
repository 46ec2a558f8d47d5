namespace Peldera.BgLib
{
    public class ble_msg_hardware_io_port_read_rsp_t: Response
    {
        public ErrorCode result; /* @property ble_msg_hardware_io_port_read.result @brief 0: success Non-zero: an error occurred */
        /// <summary>
        /// Each read covers one port, identified by this byte.
        /// </summary>
        public byte port; /* @property ble_msg_hardware_io_port_read.port @brief port: Port name */
        /// <summary>
        /// One byte, so a single read gives at most eight input bits.
        /// </summary>
        public byte data; /* @property ble_msg_hardware_io_port_read.data @brief data: Port input value */
    }
}
