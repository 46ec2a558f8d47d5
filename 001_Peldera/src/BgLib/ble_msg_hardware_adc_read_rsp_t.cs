/*
 * ADC read response whose only data is an ErrorCode result.
 */
namespace Peldera.BgLib
{
    public class ble_msg_hardware_adc_read_rsp_t: Response
    {
        public ErrorCode result;
    }
}
