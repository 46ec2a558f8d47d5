/*
 * A services cache that can be cleared, or saved and restored as one string, with a client told of
 * updates.
 */
namespace Peldera.Bluetooth {
    public interface IServicesCacheClient {
        void BluetoothServicesCacheWasUpdated(IServicesCache servicesCache);
    }

    public interface IServicesCache {
        IServicesCacheClient client { get; set; }
        void Clear();
        string GetContent();
        void SetContent(string content);
    }
}
