namespace Peldera.BgLib
{
    public class ble_msg_attclient_procedure_completed_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attclient_procedure_completed.connection @brief Connection handle */
        /// <summary>
        /// Marks the end of a client procedure; any found or value events came before it.
        /// </summary>
        public ErrorCode result; /* @property ble_msg_attclient_procedure_completed.result */
        public ushort chrhandle;  /* @property ble_msg_attclient_procedure_completed.chrhandle @brief Characteristic handle */
    }
}
