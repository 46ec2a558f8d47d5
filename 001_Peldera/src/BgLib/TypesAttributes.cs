/*
 * Byte-backed codes for why an attribute changed and which status flags it carries.
 */
namespace Peldera.BgLib {
    public enum attributes_attribute_change_reason : byte {
        attribute_change_reason_write_request = 0x00,
        attribute_change_reason_write_command = 0x01,
        attribute_change_reason_write_request_user = 0x02,
    }

    /// <summary>
    /// Each flag is a single bit, so both together OR to 0x03.
    /// </summary>
    public enum attributes_attribute_status_flag : byte {
        attribute_status_flag_notify = 0x01,
        attribute_status_flag_indicate = 0x02,
    }
}
