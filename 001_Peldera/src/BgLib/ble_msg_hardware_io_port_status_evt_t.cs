namespace Peldera.BgLib
{
    public class ble_msg_hardware_io_port_status_evt_t: Event
    {
        /// <summary>
        /// At 40 kHz one tick is 25 µs, so the counter wraps after about 29.8 hours.
        /// </summary>
        public uint timestamp; /* @property ble_msg_hardware_io_port_status.timestamp @brief 32-bit value of the internal 40 kHz timer, wrapping at 0xFFFFFFFF. */
        public byte port; /* @property ble_msg_hardware_io_port_status.port @brief port: Port name */
        public byte irq; /* @property ble_msg_hardware_io_port_status.irq @brief irq: 1 if event was produced due to an interrupt, otherwise 0 */
        /// <summary>
        /// Holds every input on the port, not only the pin that triggered the event.
        /// </summary>
        public byte state; /* @property ble_msg_hardware_io_port_status.state @brief state: Snapshot of all input values */
    }
}
