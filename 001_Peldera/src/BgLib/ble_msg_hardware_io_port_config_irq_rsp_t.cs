namespace Peldera.BgLib
{
    public class ble_msg_hardware_io_port_config_irq_rsp_t: Response
    {
        /// <summary>
        /// Only a status is returned; interrupts arrive later as io_port_status events.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_hardware_io_port_config_irq.result @brief 0: success Non-zero: an error occurred */
    }
}
