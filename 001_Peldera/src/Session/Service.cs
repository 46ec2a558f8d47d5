/*
 * Internal service contract keyed by a Uuid set and tied to a Device, plus accelerometer scale and
 * rate enums.
 */
using System;
using System.Collections.Generic;

using Peldera.Bluetooth;

namespace Peldera.Session {
    /// <summary>
    /// Here IService means this type, not Peldera.Bluetooth.IService, because namespace members
    /// beat using directives.
    /// </summary>
    internal interface IService {
        HashSet<Uuid> uuids { get; }
        Device device { get; }
        Boolean configured { get; }
        void Configure();
        void DeviceOpening();
        void DeviceOpened();
        void Unconfigure();
        void DidWriteValueForCharacteristic(ICharacteristic characteristic, Error error);
        void DidUpdateValueForCharacteristic(ICharacteristic characteristic, Byte[] value, Error error);
    }

    /// <summary>
    /// These values are positions, not units: G16 casts to 3 and Hz400 casts to 6.
    /// </summary>
    public enum AccelerometerScale {
        G2,
        G4,
        G8,
        G16
    }

    public enum AccelerometerRate {
        Hz1,
        Hz10,
        Hz25,
        Hz50,
        Hz100,
        Hz200,
        Hz400
    }

}
