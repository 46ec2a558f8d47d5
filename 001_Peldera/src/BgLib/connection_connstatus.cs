/*
 * Connection status bits; each value is one bit, so several combine in one byte.
 */
namespace Peldera.BgLib {
    public enum connection_connstatus : byte {
        connected = 0x01,
        encrypted = 0x02,
        completed = 0x04,
        parameters_change = 0x08,
    }
}
