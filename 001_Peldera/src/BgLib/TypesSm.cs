/*
 * Byte-backed codes for bonding key kinds and input/output capability.
 */
namespace Peldera.BgLib {
    /// <summary>
    /// Each key kind is one bit from 0x01 to 0x40, so one byte can list several at once. All seven
    /// together make 0x7F.
    /// </summary>
    public enum sm_bonding_key : byte {
        bonding_key_ltk = 0x01,
        bonding_key_addr_public = 0x02,
        bonding_key_addr_static = 0x04,
        bonding_key_irk = 0x08,
        bonding_key_edivrand = 0x10,
        bonding_key_csrk = 0x20,
        bonding_key_masterid = 0x40,
    }

    public enum sm_io_capability : byte {
        io_capability_displayonly = 0x00,
        io_capability_displayyesno = 0x01,
        io_capability_keyboardonly = 0x02,
        io_capability_noinputnooutput = 0x03,
        io_capability_keyboarddisplay = 0x04,
    }

}
