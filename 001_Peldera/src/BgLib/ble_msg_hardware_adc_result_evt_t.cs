namespace Peldera.BgLib
{
    public class ble_msg_hardware_adc_result_evt_t: Event
    {
        public byte input; /* @property ble_msg_hardware_adc_result.input @brief Selected ADC input */
        /// <summary>
        /// Signed, so samples can be negative; casting to ushort would corrupt them.
        /// </summary>
        public short value; /* @property ble_msg_hardware_adc_result.value @brief Latest available sample (16 bits, signed) */
    }
}
