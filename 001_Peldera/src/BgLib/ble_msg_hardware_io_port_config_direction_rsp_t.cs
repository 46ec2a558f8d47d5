namespace Peldera.BgLib
{
    public class ble_msg_hardware_io_port_config_direction_rsp_t: Response
    {
        /// <summary>
        /// Only a status is returned; the applied direction is not echoed back.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_hardware_io_port_config_direction.result @brief 0: success Non-zero: an error occurred */
    }
}
