/*
 * Holds a single 16-bit packet count from a Bluetooth test report.
 */
namespace Peldera.Session {
public class BluetoothTestReport {
    public ushort packetCount;
}
}
