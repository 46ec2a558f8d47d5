namespace Peldera.BgLib
{
    /// <summary>
    /// Adds only a count to Response; the bond entries are not held here.
    /// </summary>
    public class ble_msg_sm_get_bonds_rsp_t: Response
    {
        /// <summary>
        /// A byte, so the reported count can never exceed 255.
        /// </summary>
        public byte bonds; /* @property ble_msg_sm_get_bonds_rsp.bonds @brief numer of mac address and IRK pairs returned. returned in ble_bonds_table */
    }
}
