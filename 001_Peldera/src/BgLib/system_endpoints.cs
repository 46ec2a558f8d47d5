/*
 * Six consecutive byte codes, 0x00 through 0x05, naming endpoints.
 */
namespace Peldera.BgLib {
    public enum system_endpoints : byte {
        endpoint_api = 0x00,
        endpoint_test = 0x01,
        endpoint_script = 0x02,
        endpoint_usb = 0x03,
        endpoint_uart0 = 0x04,
        endpoint_uart1 = 0x05,
    }
}
