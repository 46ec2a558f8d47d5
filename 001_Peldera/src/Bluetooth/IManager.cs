/*
 * Describes the Bluetooth manager: its state, dongle, known peripherals and services cache, with
 * calls to start, stop, scan, connect and disconnect. IManagerClient lists callbacks for state
 * updates, discovery, connection, failed connection and disconnection. Each callback passes the
 * manager first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Peldera.Bluetooth {

    /// <summary>
    /// Unknown is declared first, so a default ManagerState is Unknown.
    /// </summary>
    public enum ManagerState {
        Unknown,
        Resetting,
        Unsupported,
        Unauthorized,
        PoweredOff,
        PoweredOn,
        Unusable,
    }

    public interface IManagerClient {
        void BluetoothManagerDidUpdateState(IManager manager);
        void BluetoothManagerDidDiscoverPeripheral(IManager manager, IPeripheral peripheral, Dictionary<string, object> advertisementData, float rssi);
        void BluetoothManagerDidConnectPeripheral(IManager manager, IPeripheral peripheral);
        void BluetoothManagerDidFailToConnectPeripheral(IManager manager, IPeripheral peripheral, Error error);
        void BluetoothManagerDidDisconnectPeripheral(IManager manager, IPeripheral peripheral, Error error);
    }

    public interface IManager : IDisposable {
        IDongle dongle { get; }
        IManagerClient client { get; set; }
        ManagerState state { get; }
        /// <summary>
        /// This is a read-only view, so callers cannot add or remove peripherals through it.
        /// </summary>
        ReadOnlyCollection<IPeripheral> peripherals { get; }
        IServicesCache servicesCache { get; }
        void Start(); // asynchronous
        void Stop(); // synchronous
        void ScanForPeripheralsWithServices(Uuid[] primaryServiceUuids);
        void StopScan();
        void Connect(IPeripheral peripheral);
        void Disconnect(IPeripheral peripheral);
    }

}
