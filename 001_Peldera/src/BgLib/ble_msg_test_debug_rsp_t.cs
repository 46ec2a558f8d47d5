namespace Peldera.BgLib
{
    public class ble_msg_test_debug_rsp_t: Response
    {
        /// <summary>
        /// What these bytes mean depends on the input that was sent, so interpret them per request.
        /// </summary>
        public byte[] output; /* @property ble_msg_test_debug_rsp.output @brief Dependent on the value of input - PC pointer value read from NCP, or Addresses in the TX FIFO buffer */
    }
}
