/*
 * Describes a remote peripheral: identity, name, rssi, advertisement data and services. Its calls
 * discover services, read, write or set notify on characteristics, and read rssi.
 * IPeripheralClient lists the matching callbacks, and each one carries an Error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Peldera.Bluetooth {

    /// <summary>
    /// WithoutResponse is declared first, so a default WriteType is WithoutResponse.
    /// </summary>
    public enum WriteType {
        WithoutResponse,
        WithResponse,
    }

    public interface IPeripheralClient {
        void PeripheralDidDiscoverServicesAndCharacteristics(IPeripheral peripheral, Error error);
        void PeripheralDidUpdateValueForCharacteristic(IPeripheral peripheral, ICharacteristic characteristic, Error error);
        void PeripheralDidWriteValueForCharacteristic(IPeripheral peripheral, ICharacteristic characteristic, Error error);
        void PeripheralDidUpdateRSSI(IPeripheral peripheral, Error error);
    }

    public interface IPeripheral {
        IManager manager { get; }
        IPeripheralClient client { get; set; }
        string identifier { get; }
        string name { get; } // may be "" and therefore read-only
        float rssi { get; }
        Dictionary<string, Object> advertisementData { get; }
        /// <summary>
        /// This is a read-only view of the discovered services.
        /// </summary>
        ReadOnlyCollection<IService> services { get; }
        void DiscoverServices(Uuid[] uuids);
        void ReadValueForCharacteristic(ICharacteristic characteristic);
        void WriteValueForCharacteristic(byte[] data, ICharacteristic characteristic, WriteType type);
        void SetNotifyValueForCharacteristic(bool notify, ICharacteristic characteristic);
        void ReadRssi();
        IService GetService(Uuid uuid);
    }

}
