using System;

namespace Peldera.BgLib
{
    public class ble_msg_attclient_read_multiple_response_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attclient_read_multiple_response.connection @brief Connection handle */
        /// <summary>
        /// One raw byte array; this class does not split it by handle.
        /// </summary>
        public byte[] handles; /* @property ble_msg_attclient_read_multiple_response.handles @brief Attribute handles in the read set */
    }
}
