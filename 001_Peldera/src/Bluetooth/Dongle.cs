/*
 * Contracts for a dongle that checks Pnp device ids, finds its serial port, and reports arrival or
 * removal to a client by port name.
 */
namespace Peldera.Bluetooth {
    public interface IDongleClient {
        void DongleFound(string serialPort);
        void DongleRemoved(string serialPort);
    }

    public interface IDongle {
        string[] PnpDeviceIds { get; set; }
        bool IsPnpDeviceIdSupported(string pnpDeviceId);
        string FindSerialPortName();
        IDongleClient client { get; set; }
        void Start(); // asynchronous
        void Stop(); // synchronous
    }
}
