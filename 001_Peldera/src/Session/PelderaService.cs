using System;
using System.Collections.Generic;

using Peldera.Bluetooth;

namespace Peldera.Session
{
    /// <summary>
    /// Locates the activity and options characteristics on the connected peripheral and subscribes
    /// to activity updates.
    /// </summary>
    class PelderaService : IService
    {
        public const String LoggingCategory = "ZOLUMObackService";

        private HashSet<Uuid> _uuids;
        private Device _device;
        private Boolean _configured;

        private ICharacteristic _activityCharacteristic;
        private ICharacteristic _optionsCharacteristic;
        private int _mtu;
        private Profile _profile;

        public HashSet<Uuid> uuids
        {
            get
            {
                return this._uuids;
            }
        }

        public Device device
        {
            get
            {
                return this._device;
            }
        }

        public bool configured
        {
            get
            {
                return this._configured;
            }
        }

        public ICharacteristic activityCharacteristic
        {
            get
            {
                return this._activityCharacteristic;
            }
        }

        public ICharacteristic optionsCharacteristic
        {
            get
            {
                return this._optionsCharacteristic;
            }
        }

        public int mtu
        {
            get
            {
                return this._mtu;
            }
        }

        public PelderaService(Device device)
        {
            this._device = device;
            this._profile = device._profile;

            Monitor monitor = (Monitor)device.monitor;

            // A copy of the monitor's primary service UUIDs, so later changes to this set leave
            // the monitor's collection unchanged.
            this._uuids = new HashSet<Uuid>(monitor._primaryServiceUuids);
        }

        public void Configure()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, "configure");

            IPeripheral peripheral = this._device.peripheral;
            Uuid activityCharacteristicUuid = this._profile.CustomUuid(0x1001);
            Uuid optionsCharacteristicUuid = this._profile.CustomUuid(0x1002);

            // Every service is searched. If a UUID occurs more than once, the last match found is
            // kept.
            foreach (Bluetooth.IService service in peripheral.services)
            {
                foreach (ICharacteristic characteristic in service.characteristics)
                {
                    if (characteristic.uuid.Equals(activityCharacteristicUuid))
                    {
                        this._activityCharacteristic = characteristic;
                    }
                    if (characteristic.uuid.Equals(optionsCharacteristicUuid))
                    {
                        this._optionsCharacteristic = characteristic;
                    }
                }
            }

            // Only the activity characteristic is required; the options characteristic may stay
            // null.
            if (this._activityCharacteristic == null)
            {
                throw new System.Exception("LUMOback service not found");
            }

            // Subscription starts before configured is set, so configured true means notifications
            // were requested.
            this._device.Notify(this, new[] { this._activityCharacteristic });

            this._configured = true;

            // Fixed value of 20 bytes, set only after a successful configure.
            this._mtu = 20;
        }

        public void DeviceOpening()
        {
        }

        public void DeviceOpened()
        {
        }

        public void Unconfigure()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, "unconfigure");

            // Clears the references so a later Configure searches again instead of reusing
            // characteristics from an earlier connection.
            this._activityCharacteristic = null;
            this._optionsCharacteristic = null;
            this._configured = false;
        }

        public void DidWriteValueForCharacteristic(ICharacteristic characteristic, Error error)
        {
        }

        public void DidUpdateValueForCharacteristic(ICharacteristic characteristic, byte[] value, Error error)
        {
        }
    }
}
