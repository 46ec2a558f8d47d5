namespace Peldera.BgLib
{
    public class ble_msg_gap_connect_selective_rsp_t: Response
    {
        /// <summary>
        /// Read result before using connection_handle, since a failed request starts no connection.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_gap_connect_selective_rsp.result */
        /// <summary>
        /// A byte, so this handle can name at most 256 connections.
        /// </summary>
        public byte connection_handle; /* @property ble_msg_gap_connect_selective_rsp.connection_handle @brief Newly initiated connection handle */
    }
}
