namespace Peldera.BgLib
{
    public class ble_msg_hardware_timer_comparator_rsp_t: Response
    {
        /// <summary>
        /// Only a status is returned; the timer state is not echoed back.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_hardware_timer_comparator.result @brief 0: success Non-zero: an error occurred */
    }
}
