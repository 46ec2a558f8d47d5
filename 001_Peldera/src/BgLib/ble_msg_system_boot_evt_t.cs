namespace Peldera.BgLib
{
    /// <summary>
    /// Only major, minor and patch together give the release number; build, ll_version and
    /// protocol_version are each separate numbers.
    /// </summary>
    public class ble_msg_system_boot_evt_t: Event
    {
        public ushort major; /* @property ble_msg_system_boot_evt.major */
        public ushort minor; /* @property ble_msg_system_boot_evt.minor */
        public ushort patch; /* @property ble_msg_system_boot_evt.patch */
        public ushort build; /* @property ble_msg_system_boot_evt.build @brief SVN revision number for build */
        public ushort ll_version; /* @property ble_msg_system_boot_evt.ll_version @brief Link layer version number */
        public byte protocol_version; /* @property ble_msg_system_boot_evt.protocol_version @brief BGAPI protocol version number */
        /// <summary>
        /// A raw byte; any value outside the listed ones passes through unchecked.
        /// </summary>
        public byte hw; /* @property ble_msg_system_boot_evt.hw @brief Hardware type  (1: BLE112-A-V1, 2: BLE112-A-V2) */
    }
}
