namespace Peldera.BgLib
{
    public class ble_msg_hardware_set_soft_timer_rsp_t: Response
    {
        /// <summary>
        /// Only a status is returned; expiries arrive later as soft_timer events.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_hardware_set_soft_timer.result @brief 0: success Non-zero: an error occurred */
    }
}
