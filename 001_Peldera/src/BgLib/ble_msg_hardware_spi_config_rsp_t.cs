namespace Peldera.BgLib
{
    public class ble_msg_hardware_spi_config_rsp_t: Response
    {
        /// <summary>
        /// Only a status is returned; the SPI settings are not echoed back.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_hardware_spi_config.result @brief 0: success Non-zero: an error occurred */
    }
}
