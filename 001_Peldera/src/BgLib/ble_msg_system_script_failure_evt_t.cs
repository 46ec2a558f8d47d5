namespace Peldera.BgLib
{
    public class ble_msg_system_script_failure_evt_t: Event
    {
        public ushort address; /* @property ble_msg_system_script_failure.address @brief Address of failed instruction */
        /// <summary>
        /// Zero here means a timeout, not success, unlike the other result fields.
        /// </summary>
        public ErrorCode reason;  /* @property ble_msg_system_script_failure.reason @brief Reason for failure (0: script timeout, other: bg error code) */
    }
}
