/*
 * Drives a Bluetooth Low Energy dongle on a serial port through the BgLib stack and reports the
 * results to an IManagerClient and to each peripheral's client. The constructor chains the parts
 * so that commands issued through _bgApi go out via _gateway and _serial, and replies come back
 * through _dispatch into the overridden ble_rsp_ and ble_evt_ handlers here. Dongle polling calls
 * DongleFound and DongleRemoved: a successful port open moves the state to PoweredOn, while a
 * serial error, removal or Stop moves it to PoweredOff and disconnects every peripheral. Connect
 * requests are matched in order to their connect_direct responses, and the one accepted attempt
 * then waits for a connection_status event or a timer. Service discovery collects services from
 * group_found events, then walks them one find_information call per procedure_completed event, and
 * stores the result in _servicesCache.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Peldera.BgLib;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Peldera.Bluetooth
{
    /// <summary>
    /// Receives BgLib replies by overriding Client's handlers, and receives dongle found and
    /// removed notifications because the constructor sets it as _dongle.client.
    /// </summary>
    internal class Manager : Client, ILogger, IManager, IDisposable, IDongleClient
    {
        /// <summary>
        /// Domain used for every Error this class creates, whether it comes from a dongle result
        /// code or from a local cancel or timeout.
        /// </summary>
        public const string ErrorDomain = "Peldera.Bluetooth";

        // Logging categories
        public const string LoggingCategory = "Peldera.Bluetooth";
        /// <summary>
        /// Category used by LogDebug and LogError, the ILogger methods handed to _bgApi and
        /// _dispatch at construction.
        /// </summary>
        public const string BgLibLoggingCategory = "Peldera.Bluetooth.BgLib";
        public const string SerialPortLoggingCategory = "Peldera.Bluetooth.SerialPort";

        /// <summary>
        /// Captured from the constructing thread; the serial port and the connect timeout timer are
        /// both given it.
        /// </summary>
        internal Dispatcher _dispatcher;
        /// <summary>
        /// Most callbacks check it for null first, but ble_evt_gap_scan_response calls it directly,
        /// so a client has to be set before scanning.
        /// </summary>
        internal IManagerClient _client;
        /// <summary>
        /// Changed only through SetState, which notifies the client when the value actually
        /// changes.
        /// </summary>
        internal ManagerState _state;
        /// <summary>
        /// A peripheral is added on the first matching scan response from a new address, and
        /// nothing in this class removes it; lookups scan the list linearly.
        /// </summary>
        internal List<Peripheral> _peripherals;
        /// <summary>
        /// Holds the filter from the last ScanForPeripheralsWithServices call; it stays null until
        /// that is called, and scan responses are checked against it.
        /// </summary>
        internal HashSet<Uuid> _primaryServiceUuids;

        internal BgApi _bgApi;
        internal Dispatch _dispatch;
        internal Serial _serial;
        internal Gateway _gateway;
        internal Dongle _dongle;
        /// <summary>
        /// Maps a peripheral identifier to its discovered services, so a peripheral seen again
        /// starts with discovery already marked done.
        /// </summary>
        internal ServicesCache _servicesCache;

        // Connect requests wait for their connect_direct responses in order; an accepted one then
        // waits for its connection until the timeout.
        internal Queue<Peripheral> _connectRequests = new Queue<Peripheral>();
        /// <summary>
        /// Holds the single peripheral whose connect_direct was accepted and is waiting for a
        /// connection or the timeout; it is null when no attempt is pending.
        /// </summary>
        internal Peripheral _connectingPeripheral;
        // Requests closed before their response arrived; the attempt is ended when it does.
        HashSet<Peripheral> _connectsCanceled = new HashSet<Peripheral>();
        internal TimeSpan _connectTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Created anew for each accepted request and stopped by ConnectFailed or ConnectPeripheral
        /// when that attempt ends.
        /// </summary>
        DispatcherTimer _connectTimer;

        public IDongle dongle { get { return _dongle; } }

        #region IManager implementation

        public IManagerClient client
        {
            get { return _client; }
            set { _client = value; }
        }

        public ManagerState state { get { return _state; } }

        /// <summary>
        /// Returns a copied snapshot, so peripherals discovered later don't appear in a list
        /// already handed out.
        /// </summary>
        public ReadOnlyCollection<IPeripheral> peripherals
        {
            get { return (from p in _peripherals select (IPeripheral)p).ToList().AsReadOnly(); }
        }

        public IServicesCache servicesCache { get { return _servicesCache; } }

        #endregion

        #region Init and dispose

        internal bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the serial port and the dongle are released; once disposed is set, further calls
        /// return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                // Dispose managed ressources.
                if (_serial != null) _serial.Dispose();
                if (_dongle != null) _dongle.Dispose();
            }
            disposed = true;
        }

        /// <summary>
        /// Must run on the thread whose Dispatcher should handle serial and timer callbacks. Every
        /// component is created before the Initialize calls link them to one another.
        /// </summary>
        public Manager()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _peripherals = new List<Peripheral>();
            _bgApi = new BgApi();
            _dispatch = new Dispatch();
            _serial = new Serial(_dispatcher);
            // Any serial failure leads straight to PoweredOff, which disconnects peripherals and
            // closes the port.
            _serial.SerialErrorEventHandler += SerialError;
            _gateway = new Gateway();
            _bgApi.Initialize(this, _gateway);
            _dispatch.Initialize(this, this);
            _serial.Initialize(_gateway);
            _gateway.Initialize(_dispatch, _serial);
            _dongle = new Dongle();
            _dongle.client = this;
            _servicesCache = new ServicesCache();
        }

        #endregion

        #region Logging

        /// <summary>
        /// The caller's file and line are filled in at the call site and forwarded to Logging along
        /// with the message.
        /// </summary>
        public void LogDebug(string message, [CallerFilePath]String path = "", [CallerLineNumber]uint line = 0)
        {
            Logging.Log(BgLibLoggingCategory, Logging.Level.Debug, message, path, line);
        }

        public void LogError(string message, [CallerFilePath]String path = "", [CallerLineNumber]uint line = 0)
        {
            Logging.Log(BgLibLoggingCategory, Logging.Level.Error, message, path, line);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Guard at the start of the public Bluetooth operations; for example, in PoweredOff it
        /// throws "Bluetooth operation not possible in PoweredOff state".
        /// </summary>
        internal void CheckPoweredOnState()
        {
            if (_state != ManagerState.PoweredOn) {
                throw new Exception(
                    string.Format("Bluetooth operation not possible in {0} state", this.state));
            }
        }

        /// <summary>
        /// The client is notified only on a real change, so Stop followed by a serial error reports
        /// PoweredOff once.
        /// </summary>
        void SetState(ManagerState state)
        {
            if (_state != state) {
                _state = state;
                if (_client != null) _client.BluetoothManagerDidUpdateState(this);
            }
        }

        /// <summary>
        /// If the open fails the port is closed and the state becomes Unusable. On success the
        /// connection limit is queried, and its reply is logged by ble_rsp_system_get_connections,
        /// before PoweredOn is set.
        /// </summary>
        public void DongleFound(string serialPortName)
        {
            Logging.Log(SerialPortLoggingCategory, Logging.Level.Information,
                "Bluetooth manager opening dongle on serial port " + serialPortName);
            try
            {
                _serial.Open(serialPortName);
                Logging.Log(SerialPortLoggingCategory, Logging.Level.Information, "serial port is open");
            }
            catch
            {
                Logging.Log(SerialPortLoggingCategory, Logging.Level.Information,
                    "serial port is in a funky state: it exists, but can't be opened - try unplug/plug");
                _serial.Close();
                SetState(ManagerState.Unusable);
                return;
            }

            _bgApi.ble_cmd_system_get_connections();

            SetState(ManagerState.PoweredOn);
        }

        // This gets called by Dongle when polling notices that the dongle has been removed.
        public void DongleRemoved(string serialPort)
        {
            Logging.Log(SerialPortLoggingCategory, Logging.Level.Debug,
                "serial port no longer found (may have been reset or removed)");
            // Uses the same path as a serial error, so removing the dongle and a port failure both
            // end in PoweredOff.
            SerialError(this, new EventArgs());
        }

        /// <summary>
        /// Sends a disconnect callback for each peripheral that is marked connected. Pending
        /// connect requests and cancel marks are dropped without any failure callback, and no
        /// command goes to the dongle.
        /// </summary>
        private void DisconnectAndClose()
        {
            foreach (var peripheral in _peripherals)
            {
                DisconnectPeripheral(peripheral);
            }
            _connectRequests.Clear();
            _connectsCanceled.Clear();
            _serial.Close();
        }

        /// <summary>
        /// The state changes before the port closes, so the client sees PoweredOff first, and
        /// EndConnect no longer sends commands to the dongle.
        /// </summary>
        private void SetStatePoweredOff()
        {
            SetState(ManagerState.PoweredOff);
            DisconnectAndClose();
        }

        private void SerialError(object sender, EventArgs eventArgs)
        {
            SetStatePoweredOff();
        }

        #endregion

        #region IManager implementation

        /// <summary>
        /// Only starts dongle polling; PoweredOn is reached later, when DongleFound opens the port.
        /// </summary>
        public void Start()
        {
            if (_state == ManagerState.PoweredOn) return;
            _dongle.Start();
        }

        public override void ble_rsp_system_get_connections(ble_msg_system_get_connections_rsp_t msg)
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, "peripheral connection limit is " + msg.maxconn);
        }

        /// <summary>
        /// Runs even when already powered off; SetState then suppresses a second notification, and
        /// DisconnectAndClose finds nothing still connected.
        /// </summary>
        public void Stop()
        {
            Logging.Log(SerialPortLoggingCategory, Logging.Level.Debug, "stop watching for serial port events");
 	        if (_dongle != null) {
                _dongle.Stop();
            }
            SetStatePoweredOff();
        }

        /// <summary>
        /// The UUID array becomes a set, so duplicate entries collapse. Discovered devices arrive
        /// later as ble_evt_gap_scan_response events.
        /// </summary>
        public void ScanForPeripheralsWithServices(Uuid[] primaryServiceUuids)
        {
            CheckPoweredOnState();
            _primaryServiceUuids = new HashSet<Uuid>(primaryServiceUuids);

            _bgApi.ble_cmd_gap_set_scan_parameters(75, 50, 1);
            _bgApi.ble_cmd_gap_discover(1);
        }

        public void StopScan()
        {
            CheckPoweredOnState();
            _bgApi.ble_cmd_gap_end_procedure();
        }

        public void Connect(IPeripheral iPeripheral)
        {
            CheckPoweredOnState();

            var peripheral = (Peripheral)iPeripheral;

            ushort connection_interval_min = 12;
            ushort connection_interval_max = 800;
            ushort timeout = 200;
            ushort latency = 0;

            Logging.Log(LoggingCategory, Logging.Level.Debug, "connecting...");
            // Completion arrives later through ble_evt_connection_status, which marks the
            // peripheral connected; a refused or timed out attempt is reported as a failure.
            _connectRequests.Enqueue(peripheral);
            // The peripheral is enqueued before the command is sent, so the response, which is
            // handled in order, finds it at the head of the queue.
            _bgApi.ble_cmd_gap_connect_direct(peripheral._address, peripheral._addressType, connection_interval_min, connection_interval_max, timeout, latency);
        }

        /// <summary>
        /// There are three cases: an attempt already accepted is ended at once; a request still
        /// waiting for its response is marked for cancel; a connected peripheral gets a dongle
        /// disconnect, reported back through ble_evt_connection_disconnected.
        /// </summary>
        public void Disconnect(IPeripheral iPeripheral)
        {
            CheckPoweredOnState();

            var peripheral = (Peripheral)iPeripheral;

            // A peripheral still being connected has no connection yet: the attempt is ended.
            if (peripheral == _connectingPeripheral) {
                EndConnect("connection canceled");
                return;
            }
            // Queue.Contains is a linear search. The mark is consumed in
            // ble_rsp_gap_connect_direct when this peripheral's response arrives.
            if (_connectRequests.Contains(peripheral)) {
                _connectsCanceled.Add(peripheral);
                return;
            }

            _bgApi.ble_cmd_connection_disconnect(peripheral._connection);
        }

        #endregion

        #region BgLib glue

        // Returns NULL if the remote doesn't exist.
        internal Peripheral GetPeripheralForConnection(Connection connection)
        {
            // The first peripheral whose stored connection equals the given one wins; a peripheral
            // never connected is compared using its default connection value.
            foreach (var peripheral in _peripherals) {
                if (connection.Equals(peripheral._connection)) return peripheral;
            }
            return null;
        }

        /// <summary>
        /// Used where only an address is known, namely scan responses and connection status events,
        /// which arrive before a connection is stored.
        /// </summary>
        internal Peripheral GetPeripheralForAddress(Address address)
        {
            foreach (var peripheral in _peripherals) {
                if (address.Equals(peripheral._address)) return peripheral;
            }
            return null;
        }

        /// <summary>
        /// Trace: Connect(A) then Connect(B) gives the queue [A, B]; the first response dequeues A.
        /// A response with an empty queue is ignored. A refused request reports its failure even if
        /// it was canceled. An accepted but canceled request starts its timer and is then ended at
        /// once with "connection canceled".
        /// </summary>
        public override void ble_rsp_gap_connect_direct(ble_msg_gap_connect_direct_rsp_t msg)
        {
            if (_connectRequests.Count == 0) return;
            var peripheral = _connectRequests.Dequeue();
            bool canceled = _connectsCanceled.Remove(peripheral);
            if (!msg.result.IsSuccess()) {
                ConnectFailed(peripheral, new Error(ErrorDomain, (int)msg.result.value, msg.result.ToString()));
                return;
            }
            _connectingPeripheral = peripheral;
            // The timer runs on _dispatcher, so the timeout is handled on the manager's thread,
            // just like the BgLib handlers.
            _connectTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = _connectTimeout };
            _connectTimer.Tick += (sender, e) => EndConnect("connection timed out");
            _connectTimer.Start();
            if (canceled) EndConnect("connection canceled");
        }

        // Ends the pending connection attempt; the dongle is told only while it is powered on.
        void EndConnect(string description)
        {
            // After a power-off the dongle isn't contacted, but the client still gets a failure
            // for the pending peripheral.
            if (_state == ManagerState.PoweredOn) _bgApi.ble_cmd_gap_end_procedure();
            // Local endings use error code 0, while dongle refusals carry the dongle's result
            // value.
            ConnectFailed(_connectingPeripheral, new Error(ErrorDomain, 0, description));
        }

        void ConnectFailed(Peripheral peripheral, Error error)
        {
            // Pending-attempt state is cleared only when the failing peripheral is the pending
            // one, so a refused request doesn't disturb an attempt already accepted.
            if (peripheral == _connectingPeripheral) {
                _connectTimer.Stop();
                _connectingPeripheral = null;
            }
            Logging.Log(LoggingCategory, Logging.Level.Debug, string.Format("failed to connect {0} {1}", peripheral, error));
            if (_client != null) _client.BluetoothManagerDidFailToConnectPeripheral(this, peripheral, error);
        }

        /// <summary>
        /// Also reached when an existing connection only updates its parameters, and the _connected
        /// check keeps that to one connect callback per connection.
        /// </summary>
        void ConnectPeripheral(Peripheral peripheral, Connection connection)
        {
            if (peripheral == _connectingPeripheral) {
                _connectTimer.Stop();
                _connectingPeripheral = null;
            }
            if (!peripheral._connected) {
                Logging.Log(LoggingCategory, Logging.Level.Debug, string.Format("connected {0}", peripheral.ToString()));
                peripheral._connected = true;
                peripheral._connection = connection;
                if (_client != null) _client.BluetoothManagerDidConnectPeripheral(this, peripheral);
            }
        }

        /// <summary>
        /// Notifies only when the peripheral was marked connected, so repeated power-offs don't
        /// report the same disconnect twice.
        /// </summary>
        void DisconnectPeripheral(Peripheral peripheral)
        {
            if (peripheral._connected) {
                Logging.Log(LoggingCategory, Logging.Level.Debug, string.Format("disconnected {0}", peripheral.ToString()));
                peripheral._connected = false;
                if (_client != null) _client.BluetoothManagerDidDisconnectPeripheral(this, peripheral, null);
            }
        }

        // Message: Indicates either that a new connection was created or that an existing connection has
        // had its connection parameters updated.
        public override void ble_evt_connection_status(ble_msg_connection_status_evt_t msg)
        {
            // Looked up by address because a new connection's handle isn't stored on the
            // peripheral until ConnectPeripheral runs.
            Peripheral peripheral = GetPeripheralForAddress(msg.address);
            if (peripheral == null) {
                // A connection to a peripheral we don't know about is dropped.
                if ((msg.flags & 1) != 0) {
                    Logging.Log(LoggingCategory, Logging.Level.Debug, "connection for unknown peripheral discovered - disconnecting connection");
                    _bgApi.ble_cmd_connection_disconnect(msg.connection);
                }
                return;
            }

            // Bit 0 of the flags: connection exists
            if ((msg.flags & 1) != 0)
            {
                Logging.Log(LoggingCategory, Logging.Level.Debug, string.Format("connection connected interval={0}", msg.conn_interval));

                ConnectPeripheral(peripheral, msg.connection);
                return;
            }

            // A status with bit 0 clear means the connection no longer exists.
            DisconnectPeripheral(peripheral);
        }

        // Message: Indicates that a connection was disconnected.
        // Parameters:
        //
        //  - connection
        //     Connection handle
        //  - reason
        //     Disconnection reason for this connection, as defined by Bluetooth specification.
        //     As example: 532 (0x213) - Local host terminated connection
        //     0x08  Connection timeout. Loss of connection due to RF issues or  remote
        //     control out of range.
        //    0x13Remote user terminated connection.
        //     Remote control switch off or battery removed.
        //     0x16Connection terminated by local host.
        //       Remote control switch off or battery removed.
        public override void ble_evt_connection_disconnected(ble_msg_connection_disconnected_evt_t msg)
        {
            // Unlike DisconnectPeripheral, this notifies without checking _connected first.
            Peripheral peripheral = GetPeripheralForConnection(msg.connection);
            if (peripheral == null) return;

            Logging.Log(LoggingCategory, Logging.Level.Debug, "disconnected " + peripheral.ToString());

            peripheral._connected = false;
            if (_client != null) _client.BluetoothManagerDidDisconnectPeripheral(this, peripheral, null);
        }

        // Message: Indicates that the GATT procedure is completed.
        // Parameters:
        //  - connection
        //     Connection handle
        //  - result
        //     Command result
        public override void ble_evt_attclient_procedure_completed(ble_msg_attclient_procedure_completed_evt_t msg)
        {
            // While _foundInformation is false, each completion finishes the current attribute
            // group and starts find_information on the next service. With two services, the
            // completions advance _serviceIndex 0→1, 1→2, and the third completion marks discovery
            // done, caches the services and notifies the client.
            Peripheral peripheral = GetPeripheralForConnection(msg.connection);
            if (peripheral == null) return;

            if (!peripheral._foundInformation)
            {
                peripheral.CheckAttributesForCharacteristic();

                if (peripheral._serviceIndex < peripheral._services.Count)
                {
                    // Cleared so that attributes of the next service are collected only after a
                    // characteristic declaration starts a new group in
                    // ble_evt_attclient_find_information_found.
                    peripheral._attributes = null;
                    var service = peripheral._services[(int)peripheral._serviceIndex++];
                    _bgApi.ble_cmd_attclient_find_information(peripheral._connection, service._start, service._end);
                }
                else
                {
                    peripheral._foundInformation = true;
                    _servicesCache.SetServicesForPeripheral(peripheral._identifier, peripheral._services);
                    if (peripheral._client != null) peripheral._client.PeripheralDidDiscoverServicesAndCharacteristics(peripheral, null);
                }
            }
            else
            {
                // Characteristic action complete
                Characteristic characteristic = peripheral.GetCharacteristicForHandle(msg.chrhandle);
                if (characteristic != null) {
                    Error error = null;
                    if (msg.result.value != 0) {
                        error = new Error(ErrorDomain, (int)msg.result.value, msg.result.ToString());
                    }

                    Logging.Log(LoggingCategory, Logging.Level.Debug, "did write value for characteristic " + characteristic + " " + error);
                    if (peripheral._client != null)
                        peripheral._client.PeripheralDidWriteValueForCharacteristic(peripheral, characteristic, error);
                }
            }
        }

        public override void ble_evt_attclient_group_found(ble_msg_attclient_group_found_evt_t msg)
        {
            Peripheral peripheral = GetPeripheralForConnection(msg.connection);
            if (peripheral == null) return;

            Logging.Log(LoggingCategory, Logging.Level.Debug, "found service " + ByteFormatter.Format(msg.uuid, " "));
            Service service = new Service();
            // The UUID bytes arrive reversed; start and end give the handle range that
            // find_information searches later.
            service._uuid = Uuid.NewFromReversedData(msg.uuid);
            service._start = msg.start;
            service._end = msg.end;
            // Services build up in arrival order, and _serviceIndex later walks them in that same
            // order.
            peripheral._services.Add(service);
        }

        public override void ble_evt_attclient_find_information_found(ble_msg_attclient_find_information_found_evt_t msg)
        {
            Peripheral peripheral = GetPeripheralForConnection(msg.connection);
            if (peripheral == null) return;

            var uuid = Uuid.NewFromReversedData(msg.uuid);
            // A characteristic declaration closes the previous group and opens a new list for the
            // next characteristic.
            if (uuid.Equals(Standard.characteristicDeclarationUuid))
            {
                peripheral.CheckAttributesForCharacteristic();
                peripheral._attributes = new List<Attribute>();
            }

            // Attributes seen before the first declaration in a service are dropped, because
            // _attributes is null then.
            if (peripheral._attributes == null) return;

            Logging.Log(LoggingCategory, Logging.Level.Debug, 
                string.Format("found attribute {0} 0x{1:x4}", 
                    ByteFormatter.Format(msg.uuid, " "), 
                    msg.connection.handle));

            Attribute attribute = new Attribute(uuid, msg.chrhandle);
            peripheral._attributes.Add(attribute);
        }

        public override void ble_evt_attclient_attribute_value(ble_msg_attclient_attribute_value_evt_t msg)
        {
            Peripheral peripheral = GetPeripheralForConnection(msg.connection);
            if (peripheral == null) return;

            // Values for handles that don't belong to a known characteristic are ignored.
            Characteristic characteristic = peripheral.GetCharacteristicForHandle(msg.atthandle);
            if (characteristic == null) return;

            // The stored value is replaced with the bytes from the message before the peripheral's
            // client is told.
            characteristic._value = msg.value;

            if (peripheral._client != null)
                peripheral._client.PeripheralDidUpdateValueForCharacteristic(peripheral, characteristic, null);
        }

        public override void ble_evt_gap_scan_response(ble_msg_gap_scan_response_evt_t msg)
        {
            // Parses the advertisement bytes for service UUIDs, the local name and flags.
            var advParser = new AdvertisementDataParser();
            advParser.parse(msg.data);

            // Devices advertising none of the requested UUIDs are skipped; this relies on
            // ScanForPeripheralsWithServices having set the filter.
            if (_primaryServiceUuids.Intersect(new HashSet<Uuid>(advParser.serviceUuids)).Count() == 0) return;

            var advertisementData = new Dictionary<string, object>();
            if (advParser.name != null) {
                // The local name is offered under this key only when the advertisement contains
                // one.
                advertisementData ["kCBAdvDataLocalName"] = advParser.name;
            }

            Peripheral peripheral = GetPeripheralForAddress(msg.sender);
            if (peripheral == null) {

                peripheral = new Peripheral();
                peripheral._manager = this;
                peripheral._identifier = msg.sender.ToString();
                peripheral._addressType = msg.address_type;
                peripheral._address = msg.sender;
                peripheral._rssi = (sbyte)msg.rssi.value; // signed dBm
                peripheral._advertisementData = advertisementData;
                peripheral._serviceUuids = advParser.serviceUuids;
                peripheral._name = advParser.name;
                peripheral._flags = advParser.flags;

                // A cache hit marks discovery done, so the services are reused without any
                // find_information round.
                List<Service> savedServices = _servicesCache.GetServicesForPeripheral(peripheral._identifier);
                if (savedServices != null) {
                    peripheral._foundInformation = true;
                    peripheral._services = savedServices;
                }

                _peripherals.Add(peripheral);

            } else {

                // For a known peripheral only RSSI, advertisement data and name are refreshed;
                // address, type, service UUIDs and flags keep their first values.
                peripheral._rssi = (sbyte)msg.rssi.value; // signed dBm
                peripheral._advertisementData = advertisementData;
                peripheral._name = advParser.name;
            }

            // Every matching response is reported, including repeated ones from a peripheral that
            // is already known.
            _client.BluetoothManagerDidDiscoverPeripheral(this, peripheral, advertisementData, peripheral._rssi);
        }

        public override void ble_rsp_connection_get_rssi(ble_msg_connection_get_rssi_rsp_t msg)
        {
            Peripheral peripheral = GetPeripheralForConnection(msg.connection);
            if (peripheral == null) return;

            // The RSSI from the response replaces the stored value, and the peripheral's client is
            // then told about the update.
            peripheral._rssi = (sbyte)msg.rssi.value;

            if (peripheral._client != null) peripheral._client.PeripheralDidUpdateRSSI(peripheral, null);
        }
        #endregion

        // Message: This is a command response for signalling that a Write Command has been sent to the remote device.
        //   Write Command is an ATT procedure in which the client sends a value to the remote device,
        //   but no response is expected and the operation cannot fail once the response is received.
        //  - result
        //     Command result
        public override void ble_rsp_attclient_write_command(ble_msg_attclient_write_command_rsp_t msg)
        {
            // The response carries only the raw handle, so it is wrapped in a Connection to reuse
            // the lookup.
            var connection = new Connection();
            connection.handle = msg.connection;

            Peripheral peripheral = GetPeripheralForConnection(connection);
            if (peripheral == null) return;

            var characteristic = peripheral._writeWithoutResponseCharacteristic;
            // The pending characteristic is taken and cleared, so each response completes at most
            // one write without response, and a response with nothing pending is ignored.
            peripheral._writeWithoutResponseCharacteristic = null;
            if (characteristic == null) return;

            if (peripheral._client != null)
            {
                Error error = null;
                // A non-zero result becomes an Error for the client; zero means the write command
                // was accepted.
                if (msg.result.value != 0) {
                    error = new Error(ErrorDomain, (int)msg.result.value, msg.result.ToString());
                }
                Logging.Log(LoggingCategory, Logging.Level.Debug, "did write value for characteristic " + characteristic + " " + error);

                if (peripheral._client != null)
                    peripheral._client.PeripheralDidWriteValueForCharacteristic(peripheral, characteristic, error);
            }
        }
    }
}
