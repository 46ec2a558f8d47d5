namespace Peldera.BgLib
{
    public class ble_msg_connection_version_ind_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_connection_version_ind.connection @brief Connection handle */
        public byte vers_nr; /* @property ble_msg_connection_version_ind.vers_nr @brief LL version nr */
        /// <summary>
        /// A numeric identifier; this class does not map it to a name.
        /// </summary>
        public ushort comp_id; /* @property ble_msg_connection_version_ind.comp_id @brief Company ID */
        public ushort sub_vers_nr; /* @property ble_msg_connection_version_ind.sub_vers_nr @brief LL subversion nr */
    }
}
