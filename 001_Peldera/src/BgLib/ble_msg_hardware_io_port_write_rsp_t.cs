namespace Peldera.BgLib
{
    public class ble_msg_hardware_io_port_write_rsp_t: Response
    {
        /// <summary>
        /// Only a status is returned; the pin levels are not read back.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_hardware_io_port_write.result @brief 0: success Non-zero: an error occurred */
    }
}
