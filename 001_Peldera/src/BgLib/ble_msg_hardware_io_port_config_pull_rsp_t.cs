namespace Peldera.BgLib
{
    public class ble_msg_hardware_io_port_config_pull_rsp_t: Response
    {
        /// <summary>
        /// Only a status is returned; the applied pull setting is not echoed back.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_hardware_io_port_config_pull.result @brief 0: success Non-zero: an error occurred */
    }
}
