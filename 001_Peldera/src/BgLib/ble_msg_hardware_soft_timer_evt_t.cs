namespace Peldera.BgLib
{
    public class ble_msg_hardware_soft_timer_evt_t: Event
    {
        /// <summary>
        /// Handles 4 and 5 are 16-bit timers, so their ranges are shorter.
        /// </summary>
        public byte handle; /* @property ble_msg_hardware_soft_timer.handle @brief handle: 0, 1, 2 or 3 for 32-bit timers; 4 or 5 for 16-bit timers */
    }
}
