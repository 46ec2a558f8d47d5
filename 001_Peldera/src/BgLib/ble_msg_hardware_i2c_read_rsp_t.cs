namespace Peldera.BgLib
{
    public class ble_msg_hardware_i2c_read_rsp_t: Response
    {
        /// <summary>
        /// Check result first, since data is only meaningful when the read succeeded.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_hardware_i2c_read.result @brief If the transaction succeeds, this value is 0. If it fails, it contains an error code. */
        /// <summary>
        /// The length can vary, so use data.Length.
        /// </summary>
        public byte[] data;       /* @property ble_msg_hardware_i2c_read.data @brief Data that was read from the I2C device */
    };
}
