namespace Peldera.BgLib
{
    public class ble_msg_hardware_i2c_write_rsp_t: Response
    {
        /// <summary>
        /// There is no result field, so compare written with the number of bytes sent to spot a
        /// short write.
        /// </summary>
        public byte written; /* @property ble_msg_hardware_i2c_write.written @brief Number of bytes that were successfully written to the I2C device */
    }
}
