/*
 * Models a Bluetooth Low Energy peripheral's GATT database (services holding characteristics
 * holding attributes) and drives it through BGLib commands sent via the owning manager's `_bgApi`.
 * Each `Peripheral` operation first requires the manager to be powered on and the peripheral to be
 * connected. The operation then issues an attribute-client or connection command and returns
 * without waiting for a result. During discovery, attributes collected for one characteristic are
 * turned into a `Characteristic` and appended to the service selected by `_serviceIndex`.
 * `AdvertisementDataParser` decodes raw advertising payloads. `ServicesCache` keeps discovered
 * service lists per peripheral identifier, notifies its client on changes and round-trips them as
 * JSON.
 */
using Peldera.BgLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Peldera.Bluetooth
{
    /// <summary>
    /// One GATT attribute, identified by its type UUID and its attribute handle on the peripheral.
    /// </summary>
    public class Attribute
    {
        internal Uuid _uuid;
        internal ushort _handle;

        // Creates a new Attribute with a UUID and characteristic handle.
        internal Attribute(Uuid uuid, ushort handle)
        {
            _uuid = uuid;
            _handle = handle;
        }
    }

    public class Characteristic: ICharacteristic
    {
        internal Uuid _uuid;
        public Uuid uuid
        {
            get
            {
                return _uuid;
            }
        }

        internal byte[] _value;
        public byte[] value
        {
            get
            {
                return _value;
            }
        }

        internal ushort _handle;

        /// <summary>
        /// Every attribute belonging to this characteristic, in handle order: the declaration, then
        /// the value, then any descriptors.
        /// </summary>
        internal List<Attribute> _attributes;

        internal Characteristic()
        {

        }

        /// <summary>
        /// Linear search returning the first attribute whose UUID matches, or null if none does; it
        /// expects `_attributes` to have been set.
        /// </summary>
        internal Attribute GetAttributeForUuid(Uuid uuid)
        {
            foreach (var attribute in _attributes)
            {
                if (uuid.Equals(attribute._uuid))
                {
                    return attribute;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return uuid.ToString();
        }
    }

    public class Service: IService
    {
        internal Uuid _uuid;
        public Uuid uuid
        {
            get
            {
                return _uuid;
            }
        }

        internal ushort _start;
        internal ushort _end;

        /// <summary>
        /// Filled by the code that builds the service; characteristics are appended in discovery
        /// order.
        /// </summary>
        internal List<Characteristic> _characteristics;
        public ReadOnlyCollection<ICharacteristic> characteristics
        {
            get
            {
                // Builds a fresh read-only copy on every get, so a collection obtained earlier
                // does not show characteristics added later.
                return _characteristics.Cast<ICharacteristic>().ToList().AsReadOnly();
            }
        }

        // Service is populated fully by caller

        internal Service()
        {
            _characteristics = new List<Characteristic>();
        }

        /// <summary>
        /// Returns the first characteristic with an equal UUID, or null.
        /// </summary>
        public ICharacteristic GetCharacteristic(Uuid uuid)
        {
            foreach (var characteristic in _characteristics)
            {
                if (uuid.Equals(characteristic.uuid))
                {
                    return characteristic;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return _uuid.ToString();
        }
    }

    internal class Peripheral: IPeripheral
    {
        internal Manager _manager;
        public IManager manager
        {
            get
            {
                return _manager;
            }
        }

        internal IPeripheralClient _client;
        public IPeripheralClient client
        {
            get
            {
                return _client;
            }

            set
            {
                _client = value;
            }
        }

        internal string _identifier;
        public string identifier
        {
            get
            {
                return _identifier;
            }
        }

        internal string _name;
        public string name
        {
            get
            {
                return _name;
            }
        }

        internal float _rssi;
        public float rssi
        {
            get
            {
                return _rssi;
            }
        }

        /// <summary>
        /// Handed out directly, so callers share and can modify this same dictionary.
        /// </summary>
        internal Dictionary<string, object> _advertisementData;
        public Dictionary<string, object> advertisementData
        {
            get
            {
                return _advertisementData;
            }
        }

        internal List<Service> _services;
        public ReadOnlyCollection<IService> services
        {
            get
            {
                return _services.Cast<IService>().ToList().AsReadOnly();
            }
        }

        internal byte _addressType;
        internal BgLib.Address _address;

        internal List<Uuid> _serviceUuids;
        internal byte[] _flags;

        internal bool _connected;
        internal BgLib.Connection _connection;

        /// <summary>
        /// Once true, service discovery is not sent to the device again and the client is answered
        /// immediately.
        /// </summary>
        internal bool _foundInformation;
        /// <summary>
        /// One-based position of the service currently being filled with characteristics; a value
        /// of 1 selects `_services[0]`.
        /// </summary>
        internal uint _serviceIndex;
        /// <summary>
        /// Attributes gathered so far for the characteristic currently being discovered.
        /// </summary>
        internal List<Attribute> _attributes;

        internal Characteristic _writeWithoutResponseCharacteristic;

        internal Peripheral()
        {
            _services = new List<Service>();
        }

        public override string ToString()
        {
            return _address.ToString() + " " + _name;
        }

        /// <summary>
        /// Checks the manager's power state before the connection, so a powered-off adapter is
        /// reported even for a connected peripheral; either failure throws.
        /// </summary>
        private void CheckConnectedState()
        {
            _manager.CheckPoweredOnState();
            if (!_connected)
            {
                throw new Exception("Bluetooth operation not possible in unconnected peripheral state");
            }
        }

        /// <summary>
        /// Sends a read-by-group-type for the primary service type (0x2800) over the whole handle
        /// range 1 to 0xFFFF, which asks the device to list its primary services. The UUID is sent
        /// byte-reversed to match the little-endian order used on air. The call only starts
        /// discovery and returns nothing itself.
        /// </summary>
        public void DiscoverServices(Uuid[] uuids)
        {
            CheckConnectedState();

            if (!_foundInformation)
            {
                byte[] data = Standard.primaryServiceUuid.ReversedData();
                _manager._bgApi.ble_cmd_attclient_read_by_group_type(_connection, 1, 0xffff, data);
            }
            else
            {
                // With information already found, the client is told at once, with a null second
                // argument.
                if (_client != null)
                {
                    _client.PeripheralDidDiscoverServicesAndCharacteristics(this, null);
                }
            }
        }

        public void ReadValueForCharacteristic(ICharacteristic iCharacteristic)
        {
            CheckConnectedState();
            Characteristic characteristic = (Characteristic)iCharacteristic;

            Logging.Log("Peldera.Bluetooth", Logging.Level.Debug, $"read characteristic {characteristic}");
            // Reads by the characteristic's value handle; the cast means only `Characteristic`
            // instances from this library can be passed.
            _manager._bgApi.ble_cmd_attclient_read_by_handle(_connection, characteristic._handle);
        }

        public void WriteValueForCharacteristic(byte[] data, ICharacteristic iCharacteristic, WriteType type)
        {
            CheckConnectedState();
            Characteristic characteristic = (Characteristic)iCharacteristic;

            Logging.Log("Peldera.Bluetooth", Logging.Level.Debug, $"write characteristic {characteristic} value {ByteFormatter.Format(data, " ")}");
            switch (type)
            {
                // Write with response uses the acknowledged attribute write; any other `WriteType`
                // value does nothing.
                case WriteType.WithResponse:
                    _manager._bgApi.ble_cmd_attclient_attribute_write(_connection.handle, characteristic._handle, data);
                    break;
                case WriteType.WithoutResponse:
                    // Records the target of the latest unacknowledged write in shared peripheral
                    // state before the write command is sent.
                    _writeWithoutResponseCharacteristic = characteristic;
                    _manager._bgApi.ble_cmd_attclient_write_command(_connection.handle, characteristic._handle, data);
                    break;
                default:
                    break;
            }
        }

        public void SetNotifyValueForCharacteristic(bool notify, ICharacteristic iCharacteristic)
        {
            CheckConnectedState();
            Characteristic characteristic = (Characteristic)iCharacteristic;

            Logging.Log("Peldera.Bluetooth", Logging.Level.Debug, $"notify characteristic {characteristic} {(notify ? "YES" : "NO")}");
            // Notification is controlled through the characteristic's client characteristic
            // configuration descriptor; a characteristic without one is silently skipped.
            Attribute attribute = characteristic.GetAttributeForUuid(Standard.clientCharacteristicConfigurationUuid);
            if (attribute == null)
            {
                return;
            }

            // The descriptor value is two bytes little-endian with bit 0 enabling notifications,
            // so notify=true writes {0x01, 0x00} and false writes {0x00, 0x00}.
            byte flags = 0;
            if (notify)
            {
                flags |= 0x01;
            }
            _manager._bgApi.ble_cmd_attclient_write_command(_connection.handle, attribute._handle, new byte[] { flags, 0 });
        }

        public void ReadRssi()
        {
            CheckConnectedState();
            _manager._bgApi.ble_cmd_connection_get_rssi(_connection);
        }

        public IService GetService(Uuid uuid)
        {
            foreach (var service in _services)
            {
                if (uuid.Equals(service._uuid))
                {
                    return service;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans every service's characteristics for a matching value handle and returns the first
        /// hit, or null.
        /// </summary>
        internal Characteristic GetCharacteristicForHandle(ushort handle)
        {
            foreach (var service in _services)
            {
                foreach (var characteristic in service._characteristics)
                {
                    if (characteristic._handle == handle)
                    {
                        return characteristic;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Turns the collected attributes into one characteristic, doing nothing when none were
        /// collected.
        /// </summary>
        internal void CheckAttributesForCharacteristic()
        {
            if (_attributes == null || _attributes.Count == 0)
            {
                return;
            }

            // First attribute is always the characteristic declaration ...
            // Second is the characteristic value attribute ...
            // After that is the descriptors ...
            Attribute characteristicValue = _attributes[1];

            // The characteristic takes its UUID and handle from the value attribute, not the
            // declaration, and keeps a copy of the list, so `_attributes` can be reset for the
            // next characteristic.
            Characteristic characteristic = new Characteristic();
            characteristic._attributes = new List<Attribute>(_attributes);
            characteristic._uuid = characteristicValue._uuid;
            characteristic._handle = characteristicValue._handle;

            // `_serviceIndex` is one-based here, so it must be at least 1 and no greater than the
            // number of services.
            Service service = _services[(int)_serviceIndex-1];
            service._characteristics.Add(characteristic);

            Logging.Log("Peldera.Bluetooth", Logging.Level.Debug, $"service {service._uuid} characteristic {characteristic.uuid}");
        }
    }

    public class Advertisement
    {
        public const string LocalName = "kCBAdvDataLocalName";
    }

    /// <summary>
    /// Advertising data is a sequence of structures, each a length byte followed by that many
    /// bytes: one type byte and length-1 data bytes.
    /// </summary>
    public class AdvertisementDataParser
    {
        internal const int AD_TYPE_FLAGS = 0x01;
        internal const int AD_TYPE_INCOMPLETE_LIST_OF_128_BIT_SERVICE_CLASS_UUIDS = 0x06;
        internal const int AD_TYPE_COMPLETE_LIST_OF_128_BIT_SERVICE_CLASS_UUIDS = 0x07;
        internal const int AD_TYPE_SHORTENED_LOCAL_NAME = 0x08;
        internal const int AD_TYPE_COMPLETE_LOCAL_NAME = 0x09;

        public byte[] flags;
        public List<Uuid> serviceUuids;
        public string shortenedName;
        public string name;

        /// <summary>
        /// Resets `flags`, `serviceUuids` and `name` before parsing; `shortenedName` keeps any
        /// value from an earlier call until a new shortened name is found.
        /// </summary>
        public void parse(byte[] data)
        {
            flags = null;
            serviceUuids = new List<Uuid>();
            name = null;

            int i = 0;
            while (i < data.Length)
            {
                byte fieldLength = data[i++];
                // A zero length byte only advances past itself.
                if (fieldLength == 0)
                {
                    // Skip '0' padding
                    continue;
                }
                // `i` already points at the type byte, so the structure needs `fieldLength` bytes
                // from here. Example: for {0x02, 0x01, 0x06}, `i`=1 and 1+2=3 is not beyond 3, so
                // flags {0x06} are read and `i` ends at 3.
                if (i + fieldLength > data.Length)
                {
                    // Not enough bytes left in packet
                    break;
                }

                byte fieldType = data[i++];
                switch (fieldType)
                {
                    case AD_TYPE_FLAGS:
                        flags = new byte[fieldLength-1];
                        Array.Copy(data, i, flags, 0, fieldLength-1);
                        break;
                    case AD_TYPE_INCOMPLETE_LIST_OF_128_BIT_SERVICE_CLASS_UUIDS:
                    case AD_TYPE_COMPLETE_LIST_OF_128_BIT_SERVICE_CLASS_UUIDS:
                        // Only the first 16-byte UUID in the structure is read; shorter fields are
                        // ignored.
                        if (fieldLength - 1 >= 16)
                        {
                            byte[] uuidData = new byte[16];
                            Array.Copy(data, i, uuidData, 0, 16);
                            serviceUuids.Add(Uuid.NewFromReversedData(uuidData));
                        }
                        break;
                    case AD_TYPE_SHORTENED_LOCAL_NAME:
                        shortenedName = System.Text.Encoding.UTF8.GetString(data, i, fieldLength-1);
                        break;
                    case AD_TYPE_COMPLETE_LOCAL_NAME:
                        name = System.Text.Encoding.UTF8.GetString(data, i, fieldLength-1);
                        break;
                    default:
                        break;
                }
                // The type byte was already consumed, so this skips just the data bytes and lands
                // on the next length byte.
                i += fieldLength - 1;
            }
        }
    }

    public class ServicesCache: IServicesCache
    {
        internal IServicesCacheClient _client;
        public IServicesCacheClient client
        {
            get
            {
                return _client;
            }

            set
            {
                _client = value;
            }
        }

        /// <summary>
        /// Maps a peripheral identifier to its discovered services.
        /// </summary>
        internal Dictionary<string, List<Service>> _servicesByPeripheralIdentifier;

        public ServicesCache()
        {
            _servicesByPeripheralIdentifier = new Dictionary<string, List<Service>>();
        }

        internal void Updated()
        {
            if (_client != null)
            {
                _client.BluetoothServicesCacheWasUpdated(this);
            }
        }

        public void Clear()
        {
            _servicesByPeripheralIdentifier.Clear();
            Updated();
        }

        internal List<Service> GetServicesForPeripheral(string identifier)
        {
            List<Service> services = null;
            // Yields null when the identifier has no entry.
            _servicesByPeripheralIdentifier.TryGetValue(identifier, out services);
            return services;
        }

        /// <summary>
        /// Replaces any earlier list for the identifier and then notifies the client.
        /// </summary>
        internal void SetServicesForPeripheral(string identifier, List<Service> services)
        {
            _servicesByPeripheralIdentifier[identifier] = services;
            Updated();
        }

        /// <summary>
        /// The custom converters are registered so the cache's `Attribute`, `Characteristic` and
        /// `Service` objects serialize with their internal fields.
        /// </summary>
        internal JavaScriptSerializer GetSerializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[]
            {
                new AttributeConverter(),
                new CharacteristicConverter(),
                new ServiceConverter()
            });
            return serializer;
        }

        public string GetContent()
        {
            JavaScriptSerializer serializer = GetSerializer();
            return serializer.Serialize(_servicesByPeripheralIdentifier);
        }

        /// <summary>
        /// Replaces the whole dictionary with the parsed content.
        /// </summary>
        public void SetContent(string content)
        {
            JavaScriptSerializer serializer = GetSerializer();
            _servicesByPeripheralIdentifier = serializer.Deserialize<Dictionary<string, List<Service>>>(content);
        }
    }
}
