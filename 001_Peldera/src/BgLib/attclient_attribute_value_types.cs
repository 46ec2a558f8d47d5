/*
 * Six byte-backed codes, 0x00 through 0x05, for attribute value types.
 */
namespace Peldera.BgLib {
    public enum attclient_attribute_value_types : byte {
        attribute_value_type_read = 0x00,
        attribute_value_type_notify = 0x01,
        attribute_value_type_indicate = 0x02,
        attribute_value_type_read_by_type = 0x03,
        attribute_value_type_read_blob = 0x04,
        attribute_value_type_indicate_rsp_req = 0x05,
    }
}
