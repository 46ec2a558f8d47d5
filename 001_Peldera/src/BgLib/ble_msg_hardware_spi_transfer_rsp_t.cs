namespace Peldera.BgLib
{
    public class ble_msg_hardware_spi_transfer_rsp_t: Response
    {
        public ErrorCode result; /* @property ble_msg_hardware_spi_transfer.result */
        /// <summary>
        /// Identifies the channel used, so replies for different channels can be told apart.
        /// </summary>
        public byte channel; /* @property ble_msg_hardware_spi_transfer.channel @brief SPI channel value */
        /// <summary>
        /// The length changes with each transfer, so read data.Length instead of assuming 64.
        /// </summary>
        public byte[] data;       /* @property ble_msg_hardware_spi_transfer.data @brief SPI transfer length with one byte length prefix (max 64 bytes) */
    };
}
