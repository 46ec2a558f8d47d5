/*
 * Manages one peripheral as a session. It moves the device through the Closed, Opening, Open and
 * Closing states, configures the peripheral's services, and speaks a framed binary protocol over
 * the bulk transfer service. Outgoing commands are built as Packets and queued as Transfer
 * entries, and Send drains the queue whenever the bulk transfer service is idle; the service
 * reports back through BulkTransferSuccess or BulkTransferError, which calls Send again. Bytes
 * returned by a transfer collect in _inputData. There Scan cuts out 'Z' 'O' frames, checks their
 * CRC and passes each payload to a handler chosen by packet type. Property records are decoded and
 * published to observers, multi-chunk upload pages are reassembled and acknowledged, and JSON text
 * is parsed into a dictionary. Cached device facts and all buffers are reset when the state
 * returns to Closed, and on reaching Open the device compares its firmware revisions with the
 * bundled images and may queue an update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Web.Script.Serialization;

using Peldera.Bluetooth;

namespace Peldera.Session
{
    /// <summary>
    /// Implements IDevice for callers, IPeripheralClient to receive peripheral callbacks and
    /// BulkTransferService.IClient to learn when a bulk transfer ends. Protocol state is held in
    /// private fields that are touched both from those callbacks and from tasks run by the
    /// executor.
    /// </summary>
    internal class Device : IDevice, IDisposable, BulkTransferService.IClient, IPeripheralClient
    {
        /// <summary>
        /// Category strings passed to Logging. TxLoggingCategory covers both outgoing commands and
        /// decoded property replies, JsonLoggingCategory covers JSON traffic and
        /// PeripheralLoggingCategory covers raw peripheral callbacks.
        /// </summary>
        public const string LoggingCategory = "ZODevice";
        public const string TxLoggingCategory = "ZODeviceTx";
        public const string JsonLoggingCategory = "ZODeviceJSON";
        public const string PeripheralLoggingCategory = "CBPeripheral";

        /// <summary>
        /// Packet type codes that Packet.Start writes into the frame header. On receive, Scan reads
        /// the same 16-bit field and InvokeHandler looks it up in _handlerByType. Only getProperty,
        /// upload, notifyProperty and json have inbound handlers.
        /// </summary>
        const UInt16 tx_getProperty = 1;
        const UInt16 tx_setProperty = 2;
        const UInt16 tx_mint = 3;
        const UInt16 tx_upload = 4;
        /// <summary>
        /// Shares the value 4 with tx_upload, so the acknowledgement frame carries the same type
        /// code as the upload frames it answers.
        /// </summary>
        const UInt16 tx_uploadAcknowledge = 4;
        const UInt16 tx_motorOn = 5;
        const UInt16 tx_indicatorOn = 6;
        const UInt16 tx_updateErase = 7;
        const UInt16 tx_updateCommit = 8;
        const UInt16 tx_bluetoothTest = 9;
        const UInt16 tx_mode = 10;
        const UInt16 tx_notifyProperty = 11;
        const UInt16 tx_restart = 12;
        const UInt16 tx_disconnect = 13;
        const UInt16 tx_indicatorOn2 = 14;
        /// <summary>
        /// Value 0x8000. TxJson uses it for outgoing JSON commands, and inbound frames of this type
        /// go to RxJsonMessage.
        /// </summary>
        const UInt16 tx_json = 32768;

        /// <summary>
        /// First byte of every property record. The Tx methods write it after a getProperty or
        /// setProperty header, and RxProperty switches on it to choose a decoder. Every code
        /// declared here has a case in that switch.
        /// </summary>
        const byte property_version = 1;
        const byte property_rtc = 2;
        const byte property_quiet = 3;
        const byte property_sensingTime = 4;
        const byte property_hardwareId = 5;
        const byte property_communication = 6;
        const byte property_batteryState = 7;
        const byte property_storageStates = 8;
        const byte property_updateMetadata = 9;
        const byte property_updateCRCs = 10;
        const byte property_touchSettings = 11;
        const byte property_bluetoothTestReport = 12;
        const byte property_accelerometerSettings = 13;
        const byte property_pluginInactive = 14;
        const byte property_touchInactive = 15;
        const byte property_softId = 16;
        const byte property_stackUsage = 17;
        const byte property_accelerometerSelfTest = 18;
        const byte property_rtcSelfTest = 19;
        const byte property_modeSettings = 20;
        const byte property_debugLock = 21;
        const byte property_updateMetadataV2 = 22;
        const byte property_batteryStateV2 = 23;
        const byte property_logging = 24;
        const byte property_reset = 25;
        const byte property_echo = 30;

        /// <summary>
        /// Capability bit of the version property: the device reports update status through
        /// StatusF1 (the V2 update metadata) instead of Status.
        /// </summary>
        internal enum Capability : uint
        {
            StatusF1 = 0x2,
        }
        /// <summary>
        /// Values alias the two update-metadata property codes, so Status equals
        /// property_updateMetadata and StatusF1 equals property_updateMetadataV2.
        /// </summary>
        internal enum Property : byte
        {
            Status = property_updateMetadata,
            StatusF1 = property_updateMetadataV2,
        }

        /// <summary>
        /// Page type byte found inside a reassembled upload page, after its CRC.
        /// InvokeUploadHandler dispatches on it through _uploadHandlerByType.
        /// </summary>
        const UInt16 upload_sensing = 1;
        const UInt16 upload_diagnostics = 2;

        /// <summary>
        /// Number of bytes RxGetSoftID reads for the soft identifier.
        /// </summary>
        const int softIdLength = 32;

        /// <summary>
        /// Gates whether CheckForUpdate submits an UpdateTransferTask. The constructor sets it to
        /// true.
        /// </summary>
        bool _firmwareUpdateEnabled;
        /// <summary>
        /// Sent as both the upload and the plugin communication bits by TxCommunicationState. The
        /// constructor sets it to true.
        /// </summary>
        bool _spontaneity;

        /// <summary>
        /// _observable receives replies to getProperty requests as well as state, upload, transfer
        /// and JSON events. _notifyObservable receives only property records pushed in
        /// tx_notifyProperty frames.
        /// </summary>
        Observable<IDeviceClient, DeviceClientObservable> _observable;
        Observable<IDeviceClient, DeviceClientObservable> _notifyObservable;

        /// <summary>
        /// Runs queued tasks such as HelloTask and the update tasks. Close and the move to Closed
        /// both call CancelAll on it.
        /// </summary>
        Executor _executor;

        /// <summary>
        /// Current lifecycle state. Change it only through SetState, so that the cache reset, the
        /// service hooks and observer notification all happen.
        /// </summary>
        internal DeviceState _state;
        /// <summary>
        /// Sent as the active communication bit. Changing it through SetActive while Open resends
        /// the communication state to the device.
        /// </summary>
        bool _active;

        /// <summary>
        /// Cached device facts. SetState resets each of them to these initial values when the state
        /// becomes Closed.
        /// </summary>
        internal Version _version = null;
        internal string _hardwareId = null;
        internal byte[] _softId = null;
        internal UpdateMetadata _baseMetadata = null;
        internal UpdateMetadata _pluginMetadata = null;
        internal BatteryState _batteryState = null;
        internal bool _quiet = false;
        internal bool _isUpdateReady = false;

        /// <summary>
        /// Computed by CheckForUpdate from firmware revisions. SubmitUpdateCommit reads them to
        /// choose which images to commit.
        /// </summary>
        bool _baseOutOfDate = false;
        bool _pluginOutOfDate = false;

        /// <summary>
        /// Set by goodbye. SetState(Closed) does not reset it.
        /// </summary>
        bool _saidGoodbye = false;

        /// <summary>
        /// Bundled firmware images parsed in the constructor. CheckForUpdate skips either one when
        /// it is null.
        /// </summary>
        Firmware _baseFirmware;
        Firmware _pluginFirmware;

        Monitor _monitor;
        IPeripheral _peripheral;

        /// <summary>
        /// Peripheral identifier captured at construction.
        /// </summary>
        string _uuid;
        /// <summary>
        /// Updated by OnStateWasOpenNotify each time the state leaves Open.
        /// </summary>
        internal DateTime _discoveryDate;
        internal Dictionary<string, object> _advertisementData;

        /// <summary>
        /// Refreshed by PeripheralDidUpdateRSSI after each ReadRssi request.
        /// </summary>
        internal double _rssi;
        internal DateTime _buttonPressDate;

        internal Profile _profile;

        internal PelderaService _pelderaService;
        internal BulkTransferService _bulkTransferService;
        internal RadarService _radarService;
        internal RadarService.Pong _pong;

        /// <summary>
        /// The three services. Every one must report configured before HelloTask is submitted.
        /// </summary>
        List<IService> _services;
        /// <summary>
        /// Routes characteristic callbacks to the services that registered for a characteristic
        /// UUID. It is filled by RegisterServiceCharacteristic and Notify and cleared when the
        /// device closes.
        /// </summary>
        Dictionary<Uuid, List<IService>> _servicesByCharacteristicUuid;

        /// <summary>
        /// RSSI polling timer. It is null until StartRssi runs and again after StopRssi.
        /// </summary>
        Timer _rssiTimer;

        /// <summary>
        /// Shared by every Device and used to turn diagnostic upload records into JSON.
        /// </summary>
        static DiagnosticCatalog _diagnosticCatalog;

        #region IDevice
        public bool firmwareUpdateEnabled
        {
            get { return _firmwareUpdateEnabled; }
            set { _firmwareUpdateEnabled = value; }
        }
        public bool spontaneity
        {
            get { return _spontaneity; }
            set { _spontaneity = value; }
        }
        public Observable<IDeviceClient, DeviceClientObservable> observable
        {
            get { return _observable; }
        }
        public Observable<IDeviceClient, DeviceClientObservable> notifyObservable
        {
            get { return _notifyObservable; }
        }
        public Executor executor
        {
            get { return _executor; }
        }

        public DeviceState state
        {
            get { return _state; }
        }
        /// <summary>
        /// The setter goes through SetActive, so an open device is told about the change.
        /// </summary>
        public bool active
        {
            get { return _active; }
            set { SetActive(value); }
        }
        public Version version
        {
            get { return _version; }
        }
        public string hardwareId
        {
            get { return _hardwareId; }
        }
        public byte[] softId
        {
            get { return _softId; }
        }
        public UpdateMetadata baseMetadata
        {
            get { return _baseMetadata; }
        }
        public UpdateMetadata pluginMetadata
        {
            get { return _pluginMetadata; }
        }
        public BatteryState batteryState
        {
            get { return _batteryState; }
        }
        public bool quiet
        {
            get { return _quiet; }
        }
        public bool baseOutOfDate
        {
            get { return _baseOutOfDate; }
        }
        public bool pluginOutOfDate
        {
            get { return _pluginOutOfDate; }
        }
        public bool isUpdateReady
        {
            get { return _isUpdateReady; }
        }
        public bool saidGoodbye
        {
            get { return _saidGoodbye; }
        }
        public Firmware baseFirmware
        {
            get { return _baseFirmware; }
        }
        public Firmware pluginFirmware
        {
            get { return _pluginFirmware; }
        }

        public IMonitor monitor
        {
            get { return _monitor; }
        }
        public IPeripheral peripheral
        {
            get { return _peripheral; }
        }
        public string uuid
        {
            get { return _uuid; }
        }
        public Dictionary<string, object> advertisementData
        {
            get { return _advertisementData; }
        }
        public double rssi
        {
            get { return _rssi; }
        }
        public DateTime discoveryDate
        {
            get { return _discoveryDate; }
        }
        public DateTime buttonPressDate
        {
            get { return _buttonPressDate; }
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Lets Dispose(bool) run its cleanup at most once.
        /// </summary>
        internal bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Releases the RSSI timer, the bulk transfer service and the radar service. A second call
        /// returns at the disposed check, and a call with disposing false only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                if (_rssiTimer != null)
                    _rssiTimer.Dispose();

                if (_bulkTransferService != null)
                    _bulkTransferService.Dispose();

                if (_radarService != null)
                    _radarService.Dispose();
            }
            disposed = true;
        }
        #endregion

        /// <summary>
        /// Wires the packet and upload handlers, creates the three services and parses the bundled
        /// firmware. _active, _spontaneity and _firmwareUpdateEnabled start true, and _state is
        /// left at its enum default.
        /// </summary>
        internal Device(Monitor monitor, IPeripheral peripheral)
        {
            _monitor = monitor;
            _peripheral = peripheral;

            _profile = monitor._profile;
            _firmwareUpdateEnabled = true;
            _observable = new Observable<IDeviceClient, DeviceClientObservable>();
            _executor = new Executor();

            _active = true;

            _notifyObservable = new Observable<IDeviceClient, DeviceClientObservable>();

            _outputDataArray = new List<Transfer>();
            _inputData = new List<byte>();

            // Only these four packet types are dispatched. InvokeHandler logs any other type as
            // unrecognized and drops it.
            _handlerByType = new Dictionary<UInt16, InputHandler>();
            _handlerByType[tx_notifyProperty] = RxNotifyProperty;
            _handlerByType[tx_getProperty] = RxGetProperty;
            _handlerByType[tx_upload] = RxUpload;
            _handlerByType[tx_json] = RxJsonMessage;

            _uploadData = new List<byte>();
            // Upload pages are dispatched by the type byte that follows their CRC, to either the
            // sensing decoder or the diagnostics decoder.
            _uploadHandlerByType = new Dictionary<UInt16, UploadHandler>();
            _uploadHandlerByType[upload_sensing] = RxUploadSensing;
            _uploadHandlerByType[upload_diagnostics] = RxUploadDiagnostics;

            _spontaneity = true;

            _baseFirmware = Firmware.Loader.Parse(Firmware.Type.Base);
            _pluginFirmware = Firmware.Loader.Parse(Firmware.Type.Plugin);

            _uuid = peripheral.identifier;

            // Each service is given this device. The bulk transfer service also reports completion
            // back through its client property, which is set to this device.
            _pelderaService = new PelderaService(this);
            _bulkTransferService = new BulkTransferService(this);
            _bulkTransferService.client = this;
            _radarService = new RadarService(this);

            _services = new List<IService> { _pelderaService, _bulkTransferService, _radarService };
            _servicesByCharacteristicUuid = new Dictionary<Uuid, List<IService>>();

            // Because the catalog is static, the DiagnosticCatalog.txt resource is read once, by
            // the first Device constructed, and later instances reuse it.
            if (_diagnosticCatalog == null)
            {
                _diagnosticCatalog = new DiagnosticCatalog();
                _diagnosticCatalog.SetCatalog(Resource.ReadAllText("DiagnosticCatalog.txt", null));
            }
        }

        /// <summary>
        /// Acts only from Closed: it moves to Opening and asks the monitor's manager to connect.
        /// The sequence continues in Connected and then in
        /// PeripheralDidDiscoverServicesAndCharacteristics.
        /// </summary>
        public void Open()
        {
            switch (_state)
            {
                case DeviceState.Closed:
                    break;

                default:
                    return;
            }

            SetState(DeviceState.Opening);
            _monitor._manager.Connect(_peripheral);
        }
        /// <summary>
        /// From any state but Closed, moves to Closing, cancels queued tasks and requests
        /// disconnection. The final move to Closed happens in Disconnected. Calling it again while
        /// Closing skips the state change but repeats the cancel and the disconnect request.
        /// </summary>
        public void Close()
        {
            switch (_state)
            {
                case DeviceState.Closed:
                    return;

                default:
                    break;
            }

            SetState(DeviceState.Closing);

            _executor.CancelAll();

            _monitor._manager.Disconnect(_peripheral);
        }

        /// <summary>
        /// Always stores the flag. Only when Open does it queue a task that writes the
        /// communication bits and reads them back.
        /// </summary>
        void SetActive(bool active)
        {
            _active = active;

            if (_state == DeviceState.Open)
                SubmitTaskWithDescription("update communication state", device => device.TxCommunicationState());
        }

        /// <summary>
        /// Creates the timer on first use with a 5000 ms period and AutoReset, so it keeps firing.
        /// It then reads once at once, so a value arrives without waiting a full period. A repeated
        /// call re-enables the existing timer.
        /// </summary>
        public void StartRssi()
        {
            if (_rssiTimer == null)
            {
                _rssiTimer = new Timer(5000);
                _rssiTimer.Elapsed += RssiTime;
                _rssiTimer.AutoReset = true;
            }

            _rssiTimer.Enabled = true;
            RssiTime(null, null);
        }

        /// <summary>
        /// Disposes the timer and clears the field, so the next StartRssi builds a new timer.
        /// </summary>
        public void StopRssi()
        {
            if (_rssiTimer != null)
            {
                _rssiTimer.Enabled = false;
                _rssiTimer.Dispose();
                _rssiTimer = null;
            }
        }

        /// <summary>
        /// Elapsed handler, also called directly by StartRssi with null arguments, which it
        /// ignores. System.Timers raises Elapsed on a thread-pool thread.
        /// </summary>
        void RssiTime(Object source, ElapsedEventArgs e)
        {
            _peripheral.ReadRssi();
        }

        /// <summary>
        /// Runs during the move to Closed. It stops RSSI polling, detaches this device as the
        /// peripheral's client (Connected attaches it again), unconfigures every service and drops
        /// the characteristic routing, which Notify rebuilds on the next open.
        /// </summary>
        void OnStateCloseBeforeNotify()
        {
            StopRssi();

            _peripheral.client = null;

            foreach (var service in _services)
                service.Unconfigure();

            _servicesByCharacteristicUuid.Clear();
        }
        /// <summary>
        /// Records the moment the state left Open.
        /// </summary>
        void OnStateWasOpenNotify()
        {
            _discoveryDate = DateTime.Now;
        }
        /// <summary>
        /// Lets every service react to Open before observers hear of it.
        /// </summary>
        void OnStateOpenBeforeNotify()
        {
            foreach (var service in _services)
                service.DeviceOpened();
        }

        /// <summary>
        /// Needs _version and the update capability bit; the log text points to HelloTask as the
        /// source of the version. For each bundled image it logs both revisions, then sets the
        /// out-of-date flag when the device revision is lower, unless the image is encrypted and
        /// the device lacks the decrypt bit. For example, a device base revision of 40 against
        /// bundled revision 42 sets _baseOutOfDate. The matching metadata field must be set
        /// whenever an image is present, because its revision is read.
        /// </summary>
        void CheckForUpdate()
        {
            if (_version == null)
            {
                Logging.Log(LoggingCategory, Logging.Level.Information, "version not available (hello task was not run?)");
                return;
            }

            if ((_version.capabilities & Constants.CAPABILITY_UPDATE) == 0)
            {
                Logging.Log(LoggingCategory, Logging.Level.Information, "device firmware does not support over the air updates");
                return;
            }

            if (_baseFirmware != null)
            {
                UInt32 revision = _baseFirmware.revision;

                Logging.Log(LoggingCategory, Logging.Level.Information, String.Format("device base firmware is revision {0}, latest base firmware is revision {1}", _baseMetadata.revision, revision));

                // When the image is skipped because it is encrypted, the flag keeps its previous
                // value, which is false after a reset to Closed.
                if (_baseFirmware.encrypted && (_version.capabilities & Constants.CAPABILITY_DECRYPT) == 0)
                    Logging.Log(LoggingCategory, Logging.Level.Warning, "device boot loader does not support encryption, however the latest base firmware is encrypted");
                else
                    _baseOutOfDate = _baseMetadata.revision < revision;
            }

            if (_pluginFirmware != null)
            {
                UInt32 revision = _pluginFirmware.revision;

                Logging.Log(LoggingCategory, Logging.Level.Information, String.Format("device plugin firmware is revision {0}, latest plugin firmware is revision {1}", _pluginMetadata.revision, revision));

                if (_pluginFirmware.encrypted && (_version.capabilities & Constants.CAPABILITY_DECRYPT) == 0)
                    Logging.Log(LoggingCategory, Logging.Level.Warning, "device boot loader does not support encryption, however the latest plugin firmware is encrypted");
                else
                    _pluginOutOfDate = _pluginMetadata.revision < revision;
            }

            // Both images go into a single UpdateTransferTask, and an image that is already
            // current is passed as null.
            if (_firmwareUpdateEnabled)
                if (_baseOutOfDate || _pluginOutOfDate)
                    executor.Submit(new UpdateTransferTask(this, (_baseOutOfDate ? _baseFirmware : null), (_pluginOutOfDate ? _pluginFirmware : null)));
        }
        /// <summary>
        /// Ignores a request for the current state. The order is fixed: it records leaving Open,
        /// resets everything on Closed, opens the services on Open, notifies observers, and only
        /// then checks for updates. For example, Open to Closed runs OnStateWasOpenNotify, clears
        /// caches and buffers, runs OnStateCloseBeforeNotify and then notifies observers.
        /// </summary>
        internal void SetState(DeviceState state)
        {
            if (_state == state)
                return;

            bool wasOpen = _state == DeviceState.Open;

            Logging.Debug("ZODeviceState", String.Format("setState:{0}", state));

            _state = state;

            if (wasOpen)
                OnStateWasOpenNotify();

            if (_state == DeviceState.Closed)
            {
                // Pending tasks are cancelled first, then every cached fact returns to its initial
                // value.
                _executor.CancelAll();

                _version = null;
                _hardwareId = null;
                _softId = null;
                _baseMetadata = null;
                _pluginMetadata = null;
                _batteryState = null;
                _quiet = false;
                _baseOutOfDate = false;
                _pluginOutOfDate = false;
                _isUpdateReady = false;

                // Drops partial input frames, queued outgoing transfers and any half-built upload
                // page, so the next connection starts from empty buffers.
                _inputData.Clear();
                _outputDataArray.Clear();
                _uploadData.Clear();
                _uploadPage = 0;
                _uploadLength = 0;

                OnStateCloseBeforeNotify();
            }

            if (_state == DeviceState.Open)
                OnStateOpenBeforeNotify();

            // Observers hear the new state after the service hooks have run and before
            // CheckForUpdate, so they see Open before any update task is queued.
            _observable.GetNotifier().DeviceStateChanged(this, state);

            if (_state == DeviceState.Open)
                CheckForUpdate();
        }

        /// <summary>
        /// Configures each service that shares a UUID with the discovered services. If any
        /// Configure call throws, the exception is logged and the device is closed. Once every
        /// service in _services reports configured, each one gets DeviceOpening and a HelloTask is
        /// queued; otherwise the device stays in Opening. The error argument is only logged.
        /// </summary>
        public void PeripheralDidDiscoverServicesAndCharacteristics(IPeripheral peripheral, Error error)
        {
            Logging.Log(PeripheralLoggingCategory, Logging.Level.Debug, String.Format("peripheral:{0} PeripheralDidDiscoverServicesAndCharacteristics: error:{1}", peripheral, error));

            int count = 0;

            HashSet<Uuid> serviceUuids = new HashSet<Uuid>();

            foreach (var service in peripheral.services)
                serviceUuids.Add(service.uuid);

            foreach (var service in _services)
            {
                // Overlap on any single UUID is enough to configure the service.
                if (service.uuids.Intersect(serviceUuids).Count() > 0)
                {
                    Logging.Debug(LoggingCategory, String.Format("configuring service {0}", service.GetType().Name));

                    // A service the peripheral lacks a characteristic for cannot open the device.
                    try
                    {
                        service.Configure();
                    }
                    catch (Exception e)
                    {
                        Logging.LogException(LoggingCategory, e);
                        Close();
                        return;
                    }
                }

                // Services configured earlier count as well, so the total can reach the full list
                // size.
                if (service.configured)
                    ++count;
            }

            if (count == _services.Count())
            {
                foreach (var service in _services)
                    service.DeviceOpening();

                executor.Submit(new HelloTask(this));
            }
        }
        /// <summary>
        /// Hands the new value to every service registered for the characteristic's UUID. The
        /// dictionary indexer throws KeyNotFoundException for a UUID that was never registered
        /// through RegisterServiceCharacteristic or Notify.
        /// </summary>
        public void PeripheralDidUpdateValueForCharacteristic(IPeripheral peripheral, ICharacteristic characteristic, Error error)
        {
            Logging.Debug(PeripheralLoggingCategory, String.Format("update for characteristic {0} {1} {2}", peripheral.name, characteristic.uuid.ToString(), ByteFormatter.Format(characteristic.value, " ")));

            var services = _servicesByCharacteristicUuid[characteristic.uuid];

            foreach (var service in services)
                service.DidUpdateValueForCharacteristic(characteristic, characteristic.value, error);
        }
        /// <summary>
        /// Routes a write completion the same way as a value update and needs the same prior
        /// registration. The error is logged, then passed on to each service.
        /// </summary>
        public void PeripheralDidWriteValueForCharacteristic(IPeripheral peripheral, ICharacteristic characteristic, Error error)
        {
            if (error != null)
                Logging.Debug(PeripheralLoggingCategory, String.Format("peripheral:{0} didWriteValueForCharacteristic:{1} error:{2}", peripheral, characteristic, error));

            var services = _servicesByCharacteristicUuid[characteristic.uuid];

            foreach (var service in services)
                service.DidWriteValueForCharacteristic(characteristic, error);
        }
        /// <summary>
        /// Reads the value from the stored _peripheral, not the argument, and ignores the error.
        /// </summary>
        public void PeripheralDidUpdateRSSI(IPeripheral peripheral, Error error)
        {
            _rssi = (double)_peripheral.rssi;
        }

        #region CBPeripheral action
        /// <summary>
        /// Attaches this device as the peripheral's client before discovery starts, so the
        /// discovery callback reaches it. Discovery is limited to the union of all services' UUIDs.
        /// An exception from DiscoverServices is only logged, and the device then stays in Opening.
        /// </summary>
        internal void Connected()
        {
            Logging.Debug(LoggingCategory, "device connected");

            _peripheral.client = this;

            HashSet<Uuid> uuids = new HashSet<Uuid>();

            foreach (var service in _services)
                uuids.UnionWith(service.uuids);

            try
            {
                _peripheral.DiscoverServices(uuids.ToArray());
                Logging.Log(PeripheralLoggingCategory, Logging.Level.Debug, String.Format("peripheral:{0} DiscoverServices", peripheral));
            }
            catch (Exception e)
            {
                Logging.LogException(PeripheralLoggingCategory, e);
            }
        }
        /// <summary>
        /// Always ends in Closed, whether or not Close was called first.
        /// </summary>
        internal void Disconnected()
        {
            Logging.Debug(LoggingCategory, "device disconnected");

            SetState(DeviceState.Closed);
        }
        #endregion

        /// <summary>
        /// Wraps the block in a BlockTask. The block receives the device when the executor runs the
        /// task.
        /// </summary>
        public void SubmitTaskWithDescription(string description, Action<IDevice> block)
        {
            _executor.Submit(new BlockTask(this, description, block));
        }
        /// <summary>
        /// Queues a commit only when _isUpdateReady has been set and at least one image is out of
        /// date. A current image is passed as null, as in CheckForUpdate.
        /// </summary>
        public void SubmitUpdateCommit()
        {
            if (_isUpdateReady)
                if (_baseOutOfDate || _pluginOutOfDate)
                    _executor.Submit(new UpdateCommitTask(this, (_baseOutOfDate ? _baseFirmware : null), (_pluginOutOfDate ? _pluginFirmware : null)));
        }
        /// <summary>
        /// Appends the service to the list for each characteristic UUID and creates the list on
        /// first use. Registering the same pair twice makes that service receive every callback
        /// twice.
        /// </summary>
        internal void RegisterServiceCharacteristic(IService service, ICharacteristic[] characteristics)
        {
            foreach (var characteristic in characteristics)
            {
                List<IService> services;

                if (!_servicesByCharacteristicUuid.TryGetValue(characteristic.uuid, out services))
                {
                    services = new List<IService>();
                    _servicesByCharacteristicUuid[characteristic.uuid] = services;
                }

                services.Add(service);
            }
        }

        /// <summary>
        /// Registers the routing before enabling notifications, so that an update arriving right
        /// after enable can already be dispatched. If enabling fails on one characteristic, the
        /// failure is logged and the remaining characteristics are still enabled.
        /// </summary>
        internal void Notify(IService service, ICharacteristic[] characteristics)
        {
            RegisterServiceCharacteristic(service, characteristics);

            foreach (var characteristic in characteristics)
            {
                try
                {
                    _peripheral.SetNotifyValueForCharacteristic(true, characteristic);
                }
                catch (Exception e)
                {
                    Logging.LogException(PeripheralLoggingCategory, e);
                }
            }
        }

        #region Device Transfer
        /// <summary>
        /// Execute entries carry protocol frames and may be batched together. Update entries carry
        /// one firmware chunk and its target address and are always sent alone.
        /// </summary>
        class Transfer
        {
            public enum Type { Execute, Update };

            public Type type;
            public byte[] data;
            public uint address;
        }
        /// <summary>
        /// First-in, first-out queue of pending transfers. Send removes entries from the front.
        /// </summary>
        List<Transfer> _outputDataArray;
        /// <summary>
        /// Does nothing while the bulk transfer service is busy or the queue is empty. It
        /// concatenates leading Execute frames up to maxLength into one Execute call. For example,
        /// with maxLength 20 and three queued 8-byte frames, the first two go out as 16 bytes and
        /// the third waits. The completion callbacks call Send again to drain the rest.
        /// </summary>
        void Send()
        {
            if (_bulkTransferService == null || _outputDataArray.Count() == 0 || _bulkTransferService.IsActive())
                return;

            List<byte> data = new List<byte>();
            Transfer transfer;
            
            while (_outputDataArray.Count() > 0)
            {
                transfer = _outputDataArray.First();

                // Stops at the first Update entry, or when adding the next frame would pass
                // maxLength, so frames are never split.
                if (transfer.type != Transfer.Type.Execute || data.Count() + transfer.data.Count() > _bulkTransferService.maxLength)
                    break;

                data.AddRange(transfer.data);
                _outputDataArray.RemoveAt(0);
            }
            
            if (data.Count() > 0)
            {
                Logging.Debug(LoggingCategory, String.Format("sending {0} bytes to device", data.Count()));

                _bulkTransferService.Execute(data.ToArray());
            }
            else
            {
                var update = _outputDataArray.First();
                _outputDataArray.RemoveAt(0);

                if (update.type != Transfer.Type.Update)
                {
                    Logging.Log(LoggingCategory, Logging.Level.Error, String.Format("unexpected transfer type {0}", update.type));
                    return;
                }

                _bulkTransferService.Update(update.address, update.data);
            }
        }
        /// <summary>
        /// Queues one firmware chunk behind any pending frames and tries to send at once.
        /// </summary>
        internal void txUpdateTransfer(uint address, byte[] data)
        {
            Transfer t = new Transfer();

            t.type = Transfer.Type.Update;
            t.data = data;
            t.address = address;

            _outputDataArray.Add(t);

            Send();
        }

        /// <summary>
        /// Tells observers that an update chunk finished. Unlike BulkTransferSuccess it does not
        /// call Send, so the next queued transfer waits for the next Send call.
        /// </summary>
        public void BulkTransferUpdateComplete()
        {
            Logging.Log("ZOBulkTransfer", Logging.Level.Debug, "bulk transfer update complete");

            _observable.GetNotifier().DeviceUpdateTransfer(this);
        }
        /// <summary>
        /// Moves on to the next queued transfer. The failed transfer was already removed from the
        /// queue and is not queued again.
        /// </summary>
        public void BulkTransferError(Error error)
        {
            Logging.Debug(LoggingCategory, String.Format("bulk transfer error: {0}", error));

            Send();
        }
        #endregion

        /// <summary>
        /// Records the goodbye; the reason is only logged.
        /// </summary>
        internal void goodbye(byte reason)
        {
            Logging.Debug(LoggingCategory, String.Format("received goodbye {0}", reason));

            _saidGoodbye = true;
        }

        #region RxProperty
        /// <summary>
        /// Field order is major (16 bits), minor (16), revision (32) and capabilities (32). The
        /// decoded value goes to observers, and this method does not assign _version.
        /// </summary>
        void RxGetVersion(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var version = new Version();
            version.major = packet.GetUInt16();
            version.minor = packet.GetUInt16();
            version.revision = packet.GetUInt32();
            version.capabilities = packet.GetUInt32();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetVersion {0} {1:x8}", version, version.capabilities));

            observable.GetNotifier().DeviceVersion(this, version);
        }
        /// <summary>
        /// Reads 8 raw bytes and formats them through ByteFormatter with an empty separator.
        /// </summary>
        void RxGetHardwareId(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var hardwareId = ByteFormatter.Format(packet.GetData(8), "");

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetHardwareId {0}", hardwareId));

            observable.GetNotifier().DeviceHardwareId(this, hardwareId);
        }
        /// <summary>
        /// Both battery decoders store the result in _batteryState before notifying. The V2 layout
        /// is the same with a temperature field added at the end.
        /// </summary>
        void RxGetBatteryState(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var batteryState = new BatteryState();

            batteryState.batteryVoltage = packet.GetFloat16();
            batteryState.hasUSBPower = packet.GetBool();
            batteryState.isCharging = packet.GetBool();
            batteryState.chargeCurrent = packet.GetFloat16();
            batteryState.systemCurrent = packet.GetFloat16();
            batteryState.batteryCharge = packet.GetFloat64();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetBatteryState {0}", batteryState));

            _batteryState = batteryState;

            observable.GetNotifier().DeviceBatteryState(this, batteryState);
        }
        void RxGetBatteryStateV2(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var batteryState = new BatteryState();

            batteryState.batteryVoltage = packet.GetFloat16();
            batteryState.hasUSBPower = packet.GetBool();
            batteryState.isCharging = packet.GetBool();
            batteryState.chargeCurrent = packet.GetFloat16();
            batteryState.systemCurrent = packet.GetFloat16();
            batteryState.batteryCharge = packet.GetFloat64();
            batteryState.temperature = packet.GetFloat16();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetBatteryStateV2 {0}", batteryState));

            _batteryState = batteryState;

            observable.GetNotifier().DeviceBatteryStateV2(this, batteryState);
        }
        /// <summary>
        /// A count byte, then that many fixed-size records. A count of 0 yields an empty array.
        /// Each record's flags byte is split into three booleans with the STORAGE_AREA_ masks.
        /// </summary>
        void RxGetStorageStates(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var storageStates = new List<StorageState>();
            byte count = packet.GetUInt8();

            for (int i = 0; i < count; ++i)
            {
                var storageState = new StorageState();
                storageState.type = packet.GetUInt8();
                var flags = packet.GetUInt8();
                storageState.isDataSeries = (flags & Constants.STORAGE_AREA_IS_DATA_SERIES) != 0;
                storageState.flushOnIdle = (flags & Constants.STORAGE_AREA_FLUSH_ON_IDLE) != 0;
                storageState.upload = (flags & Constants.STORAGE_AREA_UPLOAD) != 0;
                storageState.priority = packet.GetUInt8();
                storageState.startPage = packet.GetUInt16();
                storageState.pageCount = packet.GetUInt16();
                storageState.firstUsedPage = packet.GetUInt16();
                storageState.usedPageCount = packet.GetUInt16();
                storageState.recordSize = packet.GetUInt8();
                storageState.interval = packet.GetTimeInterval();

                storageStates.Add(storageState);
            }

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetStorageStates {0}", storageStates));

            observable.GetNotifier().DeviceStorageStates(this, storageStates.ToArray());
        }
        /// <summary>
        /// A time interval, converted through Epoch, followed by a flag for whether the device is
        /// active.
        /// </summary>
        void RxGetRTC(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            double timeIntervalSince2000 = packet.GetTimeInterval();
            bool deviceActive = packet.GetBool();

            DateTime date = Epoch.ToDateTime(timeIntervalSince2000);

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetRTC {0}", date));

            observable.GetNotifier().DeviceRtc(this, date, deviceActive);
        }
        void RxGetRTCSelfTest(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var count = packet.GetUInt32();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetRTCSelfTest {0}", count));

            observable.GetNotifier().DeviceRTCSelfTest(this, count);
        }
        void RxGetQuiet(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            bool quiet = packet.GetBool();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetQuiet {0}", (quiet ? "YES" : "false")));

            observable.GetNotifier().DeviceQuiet(this, quiet);
        }
        /// <summary>
        /// Each axis arrives as an unsigned 16-bit value and is cast to short, so 0xFFFF becomes
        /// -1.
        /// </summary>
        void RxGetAccelerometerSelfTest(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var test = new AccelerometerSelfTest();
            test.sx = (short)packet.GetUInt16();
            test.sy = (short)packet.GetUInt16();
            test.sz = (short)packet.GetUInt16();
            test.ax = (short)packet.GetUInt16();
            test.ay = (short)packet.GetUInt16();
            test.az = (short)packet.GetUInt16();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetAccelerometerSelfTest {0}", test));

            observable.GetNotifier().DeviceAccelerometerSelfTest(this, test);
        }
        /// <summary>
        /// Zero means no time is set and yields default(DateTime). Any other value is a 32-bit
        /// count converted through Epoch.
        /// </summary>
        void RxGetSensingTime(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            double t = packet.GetUInt32();
            DateTime date = new DateTime();

            if (t != 0)
                date = Epoch.ToDateTime(t);

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetSensingTime {0}", date));

            observable.GetNotifier().DeviceSensingTime(this, date);
        }
        void RxGetLogging(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var flags = packet.GetUInt32();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetLogging 0x{0:x8}", flags));

            observable.GetNotifier().DeviceLogging(this, flags);
        }
        void RxGetAccelerometerSettings(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var settings = new AccelerometerSettings();
            settings.lowPower = packet.GetBool();
            settings.rate = (AccelerometerRate)packet.GetUInt8();
            settings.scale = (AccelerometerScale)packet.GetUInt8();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetAccelerometerSettings {0}", settings));

            observable.GetNotifier().DeviceAccelerometerSettings(this, settings);
        }
        void RxGetTouchSettings(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var settings = new TouchSettings();
            settings.lowPower = packet.GetUInt8();
            settings.atiTarget = packet.GetUInt8();
            settings.buttonAtiBase = packet.GetUInt8();
            settings.buttonThreshold = packet.GetUInt8();
            settings.wearAtiBase = packet.GetUInt8();
            settings.wearThreshold = packet.GetUInt8();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetTouchSettings {0}", settings));

            observable.GetNotifier().DeviceTouchSettings(this, settings);
        }
        void RxGetModeSettings(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var settings = new ModeSettings();
            settings.holdDuration = packet.GetFloat16();
            settings.vibrateCycles = packet.GetUInt8();
            settings.vibrateLevel = packet.GetUInt8();
            settings.vibrateOnDuration = packet.GetFloat16();
            settings.vibrateOffDuration = packet.GetFloat16();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetModeSettings {0}", settings));

            observable.GetNotifier().DeviceModeSettings(this, settings);
        }
        /// <summary>
        /// Expands the flags byte into upload, plugin and active entries, the reverse of
        /// TxSetCommunication.
        /// </summary>
        void RxGetCommunication(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var flags = packet.GetUInt8();
            var communication = new Dictionary<string, bool>
            {
                { "upload", (flags & Constants.COMMUNICATION_UPLOAD) != 0 },
                { "plugin", (flags & Constants.COMMUNICATION_PLUGIN) != 0 },
                { "active", (flags & Constants.COMMUNICATION_ACTIVE) != 0 },
            };

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetCommunication {0}", communication));

            observable.GetNotifier().DeviceCommunication(this, communication);
        }
        /// <summary>
        /// Always reads exactly two fixed 37-byte records. The V1 layout has no flags or encryption
        /// fields, so those are cleared.
        /// </summary>
        void RxGetUpdateMetadata(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var metadatas = new List<UpdateMetadata>();

            for (int i = 0; i < 2; ++i)
            {
                var metadata = new UpdateMetadata();

                metadata.type = packet.GetUInt8();
                metadata.version = packet.GetUInt32();
                metadata.revision = packet.GetUInt32();
                metadata.length = packet.GetUInt32();
                metadata.time = packet.GetUInt32();
                metadata.digest = packet.GetData(20);

                metadata.flags = 0;
                metadata.encryptedInitialization = null;
                metadata.encryptedDigest = null;

                // A version of UInt32.MaxValue marks an empty slot, and the slot is reported with
                // zeroed fields and a null digest.
                if (metadata.version == UInt32.MaxValue) // no metadata
                {
                    metadata.version = 0;
                    metadata.revision = 0;
                    metadata.length = 0;
                    metadata.time = 0;
                    metadata.digest = null;
                }

                metadatas.Add(metadata);
            }

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetUpdateMetadata {0}", metadatas));

            observable.GetNotifier().DeviceUpdateMetadata(this, metadatas.ToArray());
        }
        /// <summary>
        /// Same two-record layout as V1, with extra fields for records whose version is above 2.
        /// </summary>
        void RxGetUpdateMetadataV2(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var metadatas = new List<UpdateMetadata>();

            for (int i = 0; i < 2; ++i)
            {
                var metadata = new UpdateMetadata();

                metadata.type = packet.GetUInt8();
                metadata.version = packet.GetUInt32();
                metadata.revision = packet.GetUInt32();
                metadata.length = packet.GetUInt32();
                metadata.time = packet.GetUInt32();
                metadata.digest = packet.GetData(20);

                // UInt32.MaxValue is above 2, so an empty slot still has its extended fields
                // consumed. This keeps the reader aligned for the second record before the slot is
                // cleared.
                if (metadata.version > 2)
                {
                    metadata.flags = packet.GetUInt32();
                    metadata.encryptedInitialization = packet.GetData(16);
                    metadata.encryptedDigest = packet.GetData(20);
                }

                if (metadata.version == UInt32.MaxValue) // no metadata
                {
                    metadata.version = 0;
                    metadata.revision = 0;
                    metadata.length = 0;
                    metadata.time = 0;
                    metadata.digest = null;
                    metadata.flags = 0;
                    metadata.encryptedInitialization = null;
                    metadata.encryptedDigest = null;
                }

                metadatas.Add(metadata);
            }

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetUpdateMetadataV2 {0}", metadatas));

            observable.GetNotifier().DeviceUpdateMetadataV2(this, metadatas.ToArray());
        }
        /// <summary>
        /// Address, length and count, then count 32-bit CRCs. The {0:x4} log format pads each CRC
        /// to at least four hex digits.
        /// </summary>
        void RxGetUpdateCRCs(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            uint address = packet.GetUInt32();
            uint length = packet.GetUInt32();
            uint count = packet.GetUInt32();

            // Checks the count against the bytes left before allocating. For example, with 12
            // bytes remaining at most 3 CRCs are accepted. On failure the rest of the packet is
            // skipped, which also ends RxProperty's loop.
            if (count > (uint)packet.GetRemaining() / 4)
            {
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("update CRC count {0} exceeds packet data", count));
                packet.Skip(packet.GetRemaining());
                return;
            }

            UInt32[] crcs = new UInt32[count];

            for (long i = 0; i < count; ++i)
            {
                crcs[i] = packet.GetUInt32();
            }

            StringBuilder sb = new StringBuilder();
            foreach (UInt32 crc in crcs)
                sb.AppendFormat(" {0:x4}", crc);

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetUpdateCRCs address={0:x8} length={1:x8} crcs={2}", address, length, sb.ToString()));

            observable.GetNotifier().DeviceUpdateGetCRCs(this, address, length, crcs);
        }
        void RxGetBluetoothTestReport(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var testReport = new BluetoothTestReport();
            testReport.packetCount = packet.GetUInt16();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetBluetoothTestReport {0}", testReport));

            observable.GetNotifier().DeviceBluetoothTestReport(this, testReport);
        }
        /// <summary>
        /// Decodes the flags byte shared by plugin and touch inactivity, the reverse of
        /// TxSetInactive.
        /// </summary>
        Dictionary<string, bool> GetInactive(Packet packet)
        {
            var flags = packet.GetUInt8();
            var inactive = new Dictionary<string, bool>
            {
                { "user", (flags & Constants.INACTIVE_BY_USER) != 0 },
                { "mode", (flags & Constants.INACTIVE_BY_MODE) != 0 },
                { "low battery", (flags & Constants.INACTIVE_BY_LOW_BATTERY) != 0 },
            };
            return inactive;
        }
        void RxGetPluginInactive(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var inactive = GetInactive(packet);

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetPluginInactive {0}", inactive));

            observable.GetNotifier().DevicePluginInactive(this, inactive);
        }
        void RxGetTouchInactive(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var inactive = GetInactive(packet);

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetTouchInactive {0}", inactive));

            observable.GetNotifier().DeviceTouchInactive(this, inactive);
        }
        void RxGetSoftID(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            byte[] softId = packet.GetData(softIdLength);

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetSoftID {0}", ByteFormatter.Format(softId, " ")));

            observable.GetNotifier().DeviceSoftId(this, softId);
        }
        /// <summary>
        /// Only logs the two counters; no observer is notified for this property.
        /// </summary>
        void RxGetStackUsage(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            UInt32 stackContentUsed = packet.GetUInt32();
            UInt32 stackDepthUsed = packet.GetUInt32();

            Logging.Log(TxLoggingCategory, Logging.Level.Information, String.Format("rxGetStackUsage contentUsed={0} depthUsed={1}", stackContentUsed, stackDepthUsed));
        }
        void RxGetDebugLock(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            bool locked = packet.GetBool();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetDebugLock {0}", (locked ? "LOCKED" : "UNLOCKED")));

            observable.GetNotifier().DeviceDebugLock(this, locked);
        }
        void RxGetReset(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var reset = new Reset();
            reset.cause = packet.GetUInt32();
            reset.time = packet.GetUInt32();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetReset {0}", reset));

            observable.GetNotifier().DeviceReset(this, reset);
        }
        void RxGetEcho(Packet packet, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            uint value = packet.GetUInt32();

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("rxGetEcho 0x{0:x8}", value));

            observable.GetNotifier().DeviceEcho(this, value);
        }
        /// <summary>
        /// A packet may hold several property records, each starting with its code, and the loop
        /// decodes them in order until the bytes run out. Each decoder consumes exactly its own
        /// fields, so one that reads too few or too many bytes misaligns every record after it.
        /// </summary>
        void RxProperty(List<byte> data, Observable<IDeviceClient, DeviceClientObservable> observable)
        {
            var packet = new Packet(data.ToArray());
            while (packet.GetRemaining() > 0)
            {
                byte type = packet.GetUInt8();

                switch (type)
                {
                    case property_version: RxGetVersion(packet, observable); break;
                    case property_hardwareId: RxGetHardwareId(packet, observable); break;
                    case property_batteryState: RxGetBatteryState(packet, observable); break;
                    case property_batteryStateV2: RxGetBatteryStateV2(packet, observable); break;
                    case property_storageStates: RxGetStorageStates(packet, observable); break;
                    case property_rtc: RxGetRTC(packet, observable); break;
                    case property_rtcSelfTest: RxGetRTCSelfTest(packet, observable); break;
                    case property_quiet: RxGetQuiet(packet, observable); break;
                    case property_accelerometerSelfTest: RxGetAccelerometerSelfTest(packet, observable); break;
                    case property_sensingTime: RxGetSensingTime(packet, observable); break;
                    case property_logging: RxGetLogging(packet, observable); break;
                    case property_accelerometerSettings: RxGetAccelerometerSettings(packet, observable); break;
                    case property_touchSettings: RxGetTouchSettings(packet, observable); break;
                    case property_modeSettings: RxGetModeSettings(packet, observable); break;
                    case property_communication: RxGetCommunication(packet, observable); break;
                    case property_updateMetadata: RxGetUpdateMetadata(packet, observable); break;
                    case property_updateMetadataV2: RxGetUpdateMetadataV2(packet, observable); break;
                    case property_updateCRCs: RxGetUpdateCRCs(packet, observable); break;
                    case property_bluetoothTestReport: RxGetBluetoothTestReport(packet, observable); break;
                    case property_pluginInactive: RxGetPluginInactive(packet, observable); break;
                    case property_touchInactive: RxGetTouchInactive(packet, observable); break;
                    case property_softId: RxGetSoftID(packet, observable); break;
                    case property_stackUsage: RxGetStackUsage(packet, observable); break;
                    case property_debugLock: RxGetDebugLock(packet, observable); break;
                    case property_reset: RxGetReset(packet, observable); break;
                    case property_echo: RxGetEcho(packet, observable); break;
                    // The length of an unknown record cannot be known, so the rest of the packet
                    // is dropped, including any records after it.
                    default:
                        Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("unrecognized property type {0:x2}", type));
                        packet.Skip(packet.GetRemaining());
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Pushed properties reach only _notifyObservable, while replies to requests go to
        /// _observable.
        /// </summary>
        void RxNotifyProperty(List<byte> data)
        {
            RxProperty(data, _notifyObservable);
        }
        void RxGetProperty(List<byte> data)
        {
            RxProperty(data, _observable);
        }

        #region Tx Upload
        void UploadClear()
        {
            _uploadData.Clear();
        }

        /// <summary>
        /// Echoes the page number and the CRC read from the page back to the device.
        /// </summary>
        void TxUploadAcknowledge(UInt16 page, UInt16 crc)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txUploadAcknowledge page={0:x4} crc={1:x4}", page, crc));

            Packet packet = new Packet();
            packet.Start(tx_uploadAcknowledge);
            packet.PutUInt16(page);
            packet.PutUInt16(crc);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// The page header is a version byte, a time interval and six more bytes, all consumed
        /// before the records. Each record is a time interval, one discarded byte and three signed
        /// 16-bit axes, and records are read until the page ends.
        /// </summary>
        void RxUploadSensing(Packet packet)
        {
            var version = packet.GetUInt8();
            var deviceTime = packet.GetTimeInterval();
            packet.Skip(6);

            var sensingArray = new List<Sensing>();

            while (packet.GetRemaining() > 0)
            {
                var sensing = new Sensing();
                sensing.time = packet.GetTimeInterval();
                packet.GetUInt8();
                sensing.x = (short)packet.GetUInt16();
                sensing.y = (short)packet.GetUInt16();
                sensing.z = (short)packet.GetUInt16();

                sensingArray.Add(sensing);
            }

            // Observers get the whole page first, then one event per sample, in order.
            _observable.GetNotifier().DeviceSensingUpload(this, sensingArray.ToArray());

            foreach (var sensing in sensingArray)
                _observable.GetNotifier().DeviceSensing(this, sensing);
        }
        /// <summary>
        /// Shares the page header with sensing. Each record is a time interval, a length byte, a
        /// 16-bit type and length − 2 argument bytes.
        /// </summary>
        void RxUploadDiagnostics(Packet packet)
        {
            var version = packet.GetUInt8();
            var deviceTime = packet.GetTimeInterval();
            packet.Skip(6);

            var diagnosticArray = new List<Diagnostic>();

            while (packet.GetRemaining() > 0)
            {
                var diagnostic = new Diagnostic();
                diagnostic.time = packet.GetTimeInterval();

                // The length counts the 2-byte type plus the arguments, so a length of 6 gives 4
                // argument bytes.
                byte length = packet.GetUInt8();
                diagnostic.type = packet.GetUInt16();
                diagnostic.args = packet.GetData(length - 2);

                // If decoding fails, the record is still reported, with json left unset.
                try
                {
                    DateTime time = Epoch.ToDateTime(diagnostic.time);
                    diagnostic.json = _diagnosticCatalog.DecodeToJson(time, diagnostic.type, diagnostic.args);
                }
                catch (Exception e)
                {
                    Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("could not encode diagnostic as JSON: {0} {1}", diagnostic.type, e));
                }

                diagnosticArray.Add(diagnostic);
            }

            _observable.GetNotifier().DeviceDiagnosticUpload(this, diagnosticArray.ToArray());

            foreach (var diagnostic in diagnosticArray)
                _observable.GetNotifier().DeviceDiagnostic(this, diagnostic);
        }
        void InvokeUploadHandler(byte type, Packet packet)
        {
            UploadHandler handler = null;

            if (_uploadHandlerByType.TryGetValue(type, out handler))
                handler(packet);
            else
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("unrecognized upload page type {0:x2}", type));
        }
        /// <summary>
        /// Called once _uploadData holds exactly _uploadLength bytes. The first two bytes are the
        /// page CRC, and CRC16 is computed over the rest. A matching page is dispatched by its type
        /// byte. The acknowledgement is sent whether or not the CRC matched and carries the CRC
        /// read from the page.
        /// </summary>
        void RxUploadPage()
        {
            var crc = Crc.Crc16(_uploadData.GetRange(2, _uploadData.Count() - 2));

            var packet = new Packet(_uploadData);
            UploadClear();

            var observedCrc = packet.GetUInt16();

            if (observedCrc == crc)
            {
                byte type = packet.GetUInt8();
                InvokeUploadHandler(type, packet);
            }
            else
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("invalid page CRC {0:x4} (expected {1:x4}) for:{2}", crc, observedCrc, ByteFormatter.Format(packet.data, " ")));

            TxUploadAcknowledge(_uploadPage, observedCrc);
        }
        /// <summary>
        /// Each chunk has a header of page, total length and index, where index is the byte offset
        /// of this chunk within the page. For example, a 100-byte page sent as 40, 40 and 20 bytes
        /// arrives with indexes 0, 40 and 80, and RxUploadPage runs after the third chunk.
        /// </summary>
        void RxUpload(List<byte> data)
        {
            var packet = new Packet(data);

            UInt16 page = packet.GetUInt16();
            UInt16 length = packet.GetUInt16();
            UInt16 index = packet.GetUInt16();

            Logging.Log(LoggingCategory, Logging.Level.Debug, String.Format("upload page {0:x4} length {1:x4} index {2:x4}", page, length, index));

            // Index 0 starts a new page and discards any partial one. The total must lie between 3
            // and 256 bytes, enough for the two CRC bytes and the type byte.
            if (index == 0)
            {
                UploadClear();

                if (length < 3 || length > 256)
                {
                    Logging.Log(LoggingCategory, Logging.Level.Warning, "unexpected upload length");
                    return;
                }

                _uploadPage = page;
                _uploadLength = length;
            }
            else if (page != _uploadPage || length != _uploadLength)
            {
                // A later chunk must match the page number and length recorded from its index-0
                // chunk; otherwise the partial page is dropped.
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("unexpected partial upload: page {0:x4} / {1:x4}, length {2:x4} / {3:x4}", page, _uploadPage, length, _uploadLength));
                UploadClear();
                return;
            }

            int remaining = packet.GetRemaining();
            var read = packet.GetData(remaining);

            // Chunks must arrive in order with no gap or repeat, so index must equal the bytes
            // already held. After chunks of 20 and 20 bytes, only index 40 is accepted.
            if (_uploadData.Count() != index)
            {
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("unexpected upload index {0} (expected {1})", index, _uploadData.Count()));
                UploadClear();
                return;
            }

            _uploadData.AddRange(read);

            int count = _uploadData.Count();

            // Bytes beyond the declared length discard the whole page.
            if (count > _uploadLength)
            {
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("unexpected upload length {0} (expected {1})", count, _uploadLength));
                UploadClear();
                return;
            }

            // Waits for more chunks until the page is exactly full.
            if (count < _uploadLength)
                return;

            RxUploadPage();
        }
        #endregion

        /// <summary>
        /// Reads a string from the payload and parses it with JavaScriptSerializer. A JSON object
        /// comes back as a Dictionary&lt;string, object&gt;.
        /// </summary>
        void RxJsonMessage(List<byte> data)
        {
            var packet = new Packet(data.ToArray());
            var dataString = packet.GetString();

            Logging.Debug(JsonLoggingCategory, String.Format("rxJSON:{0}", dataString));

            Dictionary<string, object> message = null;
            JavaScriptSerializer serial = new JavaScriptSerializer();
            object result;
            try
            {
                result = serial.DeserializeObject(dataString);
                // Text that is not a JSON object fails this cast, and the same catch handles it.
                message = (Dictionary<string, object>)result;
            }
            catch (Exception e)
            {
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("JSON Error: {0}", e));
            }

            // Observers always get the raw string. message is null when parsing failed or the text
            // was not an object.
            JsonMessage json = new JsonMessage();
            json.message = message;
            json.jsonString = dataString;
            _observable.GetNotifier().DeviceJsonMessage(this, json);
        }

        #region Packet Reassembly
        /// <summary>
        /// Exceptions from a handler are logged at debug level and swallowed, so Scan continues
        /// with the frames after it.
        /// </summary>
        void InvokeHandler(ushort type, List<Byte> data)
        {
            Logging.Debug(LoggingCategory, String.Format("invoke handler type={0:x4}", type));

            InputHandler handler;

            if (_handlerByType.TryGetValue(type, out handler) && handler != null)
            {
                try
                {
                    handler(data);
                }
                catch (Exception e)
                {
                    Logging.Debug(LoggingCategory, String.Format("unexpected exception invoking packet hanlder: {0}", e));
                }
            }
            else
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("unrecognized packet type {0:x4}", type));
        }
        /// <summary>
        /// Big-endian: the byte at index is the high half. For example, 0x01 then 0x2C gives 300.
        /// </summary>
        UInt16 UnpackUInt16(List<byte> buffer, int index)
        {
            uint hi = (UInt16)buffer[index];
            uint lo = (UInt16)buffer[index + 1];
            return (UInt16)((hi << 8) | lo);
        }
        /// <summary>
        /// Walks the buffer as a state machine over frames of 'Z', 'O', a 16-bit type, a 16-bit
        /// length, the payload and a 16-bit CRC, so each frame is 8 bytes longer than its payload.
        /// Each frame with a valid CRC goes to InvokeHandler. Consumed bytes are then removed from
        /// the front, and any incomplete frame is kept for the next call.
        /// </summary>
        bool Scan(List<byte> data)
        {
            Logging.Debug(LoggingCategory, String.Format("scan {0}", ByteFormatter.Format(data.ToArray(), " ")));

            int count = data.Count();
            bool result = false;
            int i = 0;
            int complete = 0;
            int mark = 0xffff;
            ushort type = 0;
            ushort length = 0;
            int remaining = 0;
            for (int index = 0; index < count; ++index)
            {
                var b = data[index];
                // i counts how far into the frame starting at mark the scan is. 0 looks for 'Z', 1
                // expects 'O', 2 to 4 pass over the type and the first length byte, 5 reads the
                // header, and 6 onward covers the payload and CRC.
                switch (i)
                {
                    case 0:
                        if (b == 'Z')
                        {
                            mark = index; ++i;
                        }
                        else
                        {
                            // Counts bytes that lie outside any frame, for the warning below.
                            ++complete;
                        }
                        break;
                    case 1:
                        if (b == 'O')
                        {
                            ++i;
                        }
                        else
                        {
                            // This was not a frame start after all. Scanning resumes at the byte
                            // after the 'Z' that was taken as a prefix (the loop steps onto it).
                            index = mark;
                            i = 0;
                            Logging.Log(LoggingCategory, Logging.Level.Warning, "malformed prefix");
                        }
                        break;
                    case 2:
                    case 3:
                    case 4:
                        ++i;
                        break;
                    case 5:
                        // Here index is mark+5, so the type comes from mark+2 and mark+3 and the
                        // length from mark+4 and mark+5.
                        type = UnpackUInt16(data, index - 2 - 2 + 1);
                        length = UnpackUInt16(data, index - 2 + 1);
                        // Set to length+1 so that, with the post-decrement test below, the frame
                        // ends on its second CRC byte. For length 3 the payload is mark+6 to
                        // mark+8, the CRC is mark+9 and mark+10, and the test fires at mark+10.
                        remaining = length + 2 - 1;
                        ++i;
                        // A length above 500 is treated as a false frame start, and scanning
                        // resumes after the 'Z'.
                        if (length > 500)
                        {
                            index = mark;
                            i = 0;
                            Logging.Log(LoggingCategory, Logging.Level.Warning, "packet unexpected length");
                        }
                        break;
                    default:
                        if (remaining-- == 0)
                        {
                            UInt16 expect = UnpackUInt16(data, index - 2 + 1);
                            // The CRC covers the six header bytes and the payload. It is compared
                            // with the big-endian value in the frame's last two bytes.
                            UInt16 crc = Crc.Crc16(data.GetRange(mark, 6 + length).ToArray());

                            if (expect == crc)
                            {
                                var packet = data.GetRange(mark + 6, (int)length);
                                InvokeHandler(type, packet);
                            }
                            else
                                Logging.Log(LoggingCategory, Logging.Level.Warning, "packet crc mismatch");

                            // mark moves past the frame even when the CRC fails, so a bad frame is
                            // dropped rather than scanned again.
                            i = 0;
                            mark = index + 1;
                            result = true;
                        }
                        break;
                }
            }

            // If mark is still 0xffff, no 'Z' was seen and the whole buffer is discarded.
            // Otherwise everything before mark is removed, leaving a partial frame at the front.
            // When the last frame ends at the buffer's end, mark equals the count and the buffer
            // empties.
            if (mark == 0xffff)
            {
                if (data.Count() > 0)
                {
                    complete += data.Count();
                    data.Clear();
                }
            }
            else if (data.Count() >= mark)
            {
                data.RemoveRange(0, mark);
            }
            else
                Logging.Log(LoggingCategory, Logging.Level.Warning, "packet too short");

            if (complete > 0)
                Logging.Log(LoggingCategory, Logging.Level.Warning, "packet has unmatchable data");

            // True when at least one frame completed, which makes BulkTransferSuccess scan again.
            return result;
        }
        /// <summary>
        /// Received bytes not yet consumed by Scan.
        /// </summary>
        List<byte> _inputData;
        Dictionary<UInt16, InputHandler> _handlerByType;
        /// <summary>
        /// Upload page being reassembled from chunks, with the page number and total length taken
        /// from its index-0 chunk.
        /// </summary>
        List<byte> _uploadData;
        UInt16 _uploadPage;
        UInt16 _uploadLength;
        Dictionary<UInt16, UploadHandler> _uploadHandlerByType;
        delegate void InputHandler(List<byte> data);
        delegate void UploadHandler(Packet packet);
        #endregion

        #region BulkTransferService.IClient
        /// <summary>
        /// Appends the returned bytes and scans until no complete frame remains, then starts the
        /// next queued transfer. A null result skips scanning but still calls Send.
        /// </summary>
        public void BulkTransferSuccess(byte[] data)
        {
            Logging.Debug(LoggingCategory, "bulk transfer success");

            if (data != null)
            {
                _inputData.AddRange(data);
                while (Scan(_inputData)) { }
            }

            Send();
        }
        #endregion

        /// <summary>
        /// Every outgoing frame passes through here: it is queued as an Execute transfer and sent
        /// at once if the bulk service is idle.
        /// </summary>
        void Tx(byte[] data)
        {
            Transfer transfer = new Transfer();

            transfer.type = Transfer.Type.Execute;
            transfer.data = data;

            _outputDataArray.Add(transfer);

            Send();
        }
        void TxPacket(Packet packet)
        {
            Tx(packet.data);
        }

        /// <summary>
        /// Sends the spontaneity flag as both the upload and plugin bits and the active flag as the
        /// active bit. It then reads the property back, so the device's answer reaches observers
        /// through RxGetCommunication.
        /// </summary>
        public void TxCommunicationState()
        {
            Dictionary<string, bool> communication = new Dictionary<string, bool>
            {
                { "upload", _spontaneity },
                { "plugin", _spontaneity },
                { "active", _active },
            };

            TxSetCommunication(communication);
            TxGetProperty(new byte[] { property_communication });
        }

        #region Tx Device
        /// <summary>
        /// Payload is a zero byte, the ASCII letters m, i, n, t, a length byte and the soft
        /// identifier. The length is cast to byte, so only its low 8 bits are sent.
        /// </summary>
        public void TxMint(byte[] softId)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txMint: {0}", ByteFormatter.Format(softId, " ")));

            Packet packet = new Packet();
            packet.Start(tx_mint);
            packet.PutUInt8(0);
            packet.PutUInt8((byte)'m');
            packet.PutUInt8((byte)'i');
            packet.PutUInt8((byte)'n');
            packet.PutUInt8((byte)'t');
            packet.PutUInt8((byte)softId.Length);
            packet.PutData(softId);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Sent as a getProperty request with the value added. The echoed value is reported by
        /// RxGetEcho.
        /// </summary>
        public void TxEcho(UInt32 value)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txEcho: 0x{0:x8}", value));

            Packet packet = new Packet();
            packet.Start(tx_getProperty);
            packet.PutUInt8(property_echo);
            packet.PutUInt32(value);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Several property codes can share one request, and RxProperty can decode a reply that
        /// holds several records.
        /// </summary>
        public void TxGetProperty(byte[] properties)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txGetProperty: {0}", (object)properties));

            Packet packet = new Packet();
            packet.Start(tx_getProperty);

            foreach (byte property in properties)
                packet.PutUInt8(property);

            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Converts the date through Epoch and writes it as a time interval, the same encoding
        /// RxGetRTC reads.
        /// </summary>
        public void TxSetRtc(DateTime date)
        {
            double timeIntervalSince2000 = Epoch.ToDouble(date);

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetRTC: {0}", timeIntervalSince2000));

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_rtc);
            packet.PutTimeInterval(timeIntervalSince2000);
            packet.Complete();
            TxPacket(packet);
        }
        public void TxSetQuiet(bool quiet)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetQuiet: {0}", (quiet ? "YES" : "false")));

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_quiet);
            packet.PutBool(quiet);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Writes the time as a 32-bit count, the encoding RxGetSensingTime reads back, where zero
        /// means unset.
        /// </summary>
        public void TxSetSensingTime(DateTime date)
        {
            UInt32 t = Epoch.ToUInt32(date);

            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetSensingTime: {0}", t));

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_sensingTime);
            packet.PutUInt32(t);
            packet.Complete();
            TxPacket(packet);
        }
        public void TxSetLoggingFlags(UInt32 flags)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetLoggingFlags: 0x{0:x8}", flags));

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_logging);
            packet.PutUInt32(flags);
            packet.Complete();
            TxPacket(packet);
        }
        public void TxSetAccelerometerSettings(AccelerometerSettings settings)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("ZODeviceAccelerometerSettings: {0}", settings));

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_accelerometerSettings);
            packet.PutBool(settings.lowPower);
            packet.PutUInt8((byte)settings.rate);
            packet.PutUInt8((byte)settings.scale);
            packet.Complete();
            TxPacket(packet);
        }

        public void TxSetTouchSettings(TouchSettings settings)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetTouchSettings: {0}", settings));

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_touchSettings);
            packet.PutUInt8(settings.lowPower);
            packet.PutUInt8(settings.atiTarget);
            packet.PutUInt8(settings.buttonAtiBase);
            packet.PutUInt8(settings.buttonThreshold);
            packet.PutUInt8(settings.wearAtiBase);
            packet.PutUInt8(settings.wearThreshold);
            packet.Complete();
            TxPacket(packet);
        }

        [Obsolete]
        public void TxSetModeSettings(ModeSettings settings)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetModeSettings: {0}", settings));

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_modeSettings);
            packet.PutFloat16((float)settings.holdDuration);
            packet.PutUInt8(settings.vibrateCycles);
            packet.PutUInt8(settings.vibrateLevel);
            packet.PutFloat16((float)settings.vibrateOnDuration);
            packet.PutFloat16((float)settings.vibrateOffDuration);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Missing keys and false values both leave their bit clear, so an empty dictionary sends
        /// zero flags.
        /// </summary>
        public void TxSetCommunication(Dictionary<string, bool> communication)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetCommunication: {0}", communication));

            byte flags = 0;
            bool value;
            if (communication.TryGetValue("upload", out value)) if (value) flags |= Constants.COMMUNICATION_UPLOAD;
            if (communication.TryGetValue("plugin", out value)) if (value) flags |= Constants.COMMUNICATION_PLUGIN;
            if (communication.TryGetValue("active", out value)) if (value) flags |= Constants.COMMUNICATION_ACTIVE;

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_communication);
            packet.PutUInt8(flags);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Frame holds the start address and byte length as 32-bit values.
        /// </summary>
        public void TxUpdateErase(UInt32 address, UInt32 length)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txUpdateErase: address={0:x8} length={1}", address, length));

            Packet packet = new Packet();
            packet.Start(tx_updateErase);
            packet.PutUInt32(address);
            packet.PutUInt32(length);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Sent as a getProperty request for property_updateCRCs. The answer is decoded by
        /// RxGetUpdateCRCs.
        /// </summary>
        public void TxUpdateGetCRCs(UInt32 address, UInt32 length, UInt32 count)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txUpdateGetCRCs: address={0:x8} length={1} count={2}", address, length, count));

            Packet packet = new Packet();
            packet.Start(tx_getProperty);
            packet.PutUInt8(property_updateCRCs);
            packet.PutUInt32(address);
            packet.PutUInt32(length);
            packet.PutUInt32(count);
            packet.Complete();
            TxPacket(packet);
        }

        private void CommittingBaseFirmwareUpdate()
        {
        }

        /// <summary>
        /// Writes a count byte, then one record per metadata in the V2 layout, with extended fields
        /// only when version is above 2. A record at version 2 or lower with nonzero flags throws
        /// before anything is queued. For example, version 2 with flags 0 writes the short record,
        /// while version 3 also writes flags, 16 initialization bytes and the 20-byte encrypted
        /// digest.
        /// </summary>
        public void TxUpdateCommit(UpdateMetadata[] metadatas)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txUpdateCommit: metadatas={0}", metadatas));

            Packet packet = new Packet();
            packet.Start(tx_updateCommit);
            packet.PutUInt8((byte)metadatas.Length);
            foreach (var metadata in metadatas)
            {
                packet.PutUInt8(metadata.type);
                packet.PutUInt32(metadata.version);
                packet.PutUInt32(metadata.revision);
                packet.PutUInt32(metadata.length);
                packet.PutUInt32((UInt32)metadata.time);
                packet.PutData(metadata.digest);

                if (metadata.version > 2)
                {
                    packet.PutUInt32(metadata.flags);
                    packet.PutData(metadata.encryptedInitialization);
                    packet.PutData(metadata.encryptedDigest);
                }
                else if (metadata.flags != 0)
                {
                    throw new Exception("unsupported commit flags");
                }

                if (metadata.type == 0)
                {
                    CommittingBaseFirmwareUpdate();
                }
            }
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Frame with a type and no payload.
        /// </summary>
        public void TxDisconnect()
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, "txDisconnect");

            Packet packet = new Packet();
            packet.Start(tx_disconnect);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Payload is the storage value of main_mode_t followed by the ASCII letters m, o, d, e.
        /// </summary>
        public void TxEnterStorageMode()
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, "txEnterStorageMode");

            Packet packet = new Packet();
            packet.Start(tx_mode);
            packet.PutUInt8((byte)main_mode_t.main_mode_storage);
            packet.PutUInt8((byte)'m');
            packet.PutUInt8((byte)'o');
            packet.PutUInt8((byte)'d');
            packet.PutUInt8((byte)'e');
            packet.Complete();
            TxPacket(packet);
        }
        enum main_mode_t
        {
            main_mode_normal = 0,
            main_mode_storage = 1,
            main_mode_idle = 2
        }
        [Obsolete]
        public void TxEnterIdleMode()
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, "txEnterIdleMode");

            Packet packet = new Packet();
            packet.Start(tx_mode);
            packet.PutUInt8((byte)main_mode_t.main_mode_idle);
            packet.PutUInt8((byte)'m');
            packet.PutUInt8((byte)'o');
            packet.PutUInt8((byte)'d');
            packet.PutUInt8((byte)'e');
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Uses RestartMode.Graceful.
        /// </summary>
        public void TxRestart()
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, "txRestart");
            TxRestart(RestartMode.Graceful);
        }
        /// <summary>
        /// Payload is the mode byte followed by the ASCII letters r, e, s, t.
        /// </summary>
        public void TxRestart(RestartMode mode)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txRestart:{0}", mode));

            Packet packet = new Packet();
            packet.Start(tx_restart);
            packet.PutUInt8((byte)mode);
            packet.PutUInt8((byte)'r');
            packet.PutUInt8((byte)'e');
            packet.PutUInt8((byte)'s');
            packet.PutUInt8((byte)'t');
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Duration as a time interval, then the level byte and the reverse flag.
        /// </summary>
        public void TxMotorOn(double duration, byte level, bool reverse)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txMotorOn:{0} level:{1} reverse:{2}", duration, level, (reverse ? "YES" : "false")));

            Packet packet = new Packet();
            packet.Start(tx_motorOn);
            packet.PutTimeInterval(duration);
            packet.PutUInt8(level);
            packet.PutBool(reverse);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Overload chosen when the last argument is a byte. It uses the tx_indicatorOn type and
        /// ends with a current byte.
        /// </summary>
        [Obsolete]
        public void TxIndicatorOn(double duration, byte style, byte red, byte green, byte blue, byte current)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txIndicatorOn:{0} style:{1} red:{2:x2} green:{3:x2} blue:{4:x2} current:{5}", duration, style, red, green, blue, current));

            Packet packet = new Packet();
            packet.Start(tx_indicatorOn);
            packet.PutTimeInterval(duration);
            packet.PutUInt8(style);
            packet.PutUInt8(red);
            packet.PutUInt8(green);
            packet.PutUInt8(blue);
            packet.PutUInt8(current);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Overload chosen when the last argument is a uint. It uses the tx_indicatorOn2 type and
        /// ends with a 32-bit pause.
        /// </summary>
        public void TxIndicatorOn(double duration, byte style, byte red, byte green, byte blue, uint pause)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txIndicatorOn:{0} style:{1} red:{2:x2} green:{3:x2} blue:{4:x2} pause:{5}", duration, style, red, green, blue, pause));

            Packet packet = new Packet();
            packet.Start(tx_indicatorOn2);
            packet.PutTimeInterval(duration);
            packet.PutUInt8(style);
            packet.PutUInt8(red);
            packet.PutUInt8(green);
            packet.PutUInt8(blue);
            packet.PutUInt32(pause);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// Duration as a time interval, then the two given bytes in order.
        /// </summary>
        public void TxBluetoothTest(double duration, byte msb, byte lsb)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txBluetoothTest:{0} msb:{1:x2} lsb:{2:x2}", duration, msb, lsb));

            Packet packet = new Packet();
            packet.Start(tx_bluetoothTest);
            packet.PutTimeInterval(duration);
            packet.PutUInt8(msb);
            packet.PutUInt8(lsb);
            packet.Complete();
            TxPacket(packet);
        }
        /// <summary>
        /// type is the property code, either property_pluginInactive or property_touchInactive.
        /// Missing or false keys leave their bit clear.
        /// </summary>
        internal void TxSetInactive(byte type, Dictionary<string, bool> inactive)
        {
            byte flags = 0;
            bool value = false;
            if (inactive.TryGetValue("user", out value)) if (value) flags |= Constants.INACTIVE_BY_USER;
            if (inactive.TryGetValue("mode", out value)) if (value) flags |= Constants.INACTIVE_BY_MODE;
            if (inactive.TryGetValue("low battery", out value)) if (value) flags |= Constants.INACTIVE_BY_LOW_BATTERY;

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(type);
            packet.PutUInt8(flags);
            packet.Complete();
            TxPacket(packet);
        }

        public void TxSetPluginInactive(Dictionary<string, bool> inactive)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetPluginInactive: {0}", inactive));

            TxSetInactive(property_pluginInactive, inactive);
        }

        public void TxSetTouchInactive(Dictionary<string, bool> inactive)
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, String.Format("txSetTouchInactive: {0}", inactive));

            TxSetInactive(property_touchInactive, inactive);
        }
        /// <summary>
        /// The property code is the only payload; there is no value byte.
        /// </summary>
        public void TxSetDebugLock()
        {
            Logging.Log(TxLoggingCategory, Logging.Level.Debug, "txSetDebugLock");

            Packet packet = new Packet();
            packet.Start(tx_setProperty);
            packet.PutUInt8(property_debugLock);
            packet.Complete();
            TxPacket(packet);
        }
        #endregion

        #region Tx JSON
        /// <summary>
        /// Throws for commands longer than 90 characters. Otherwise it inserts the text as-is,
        /// without escaping, as the CMD value of a JSON object and sends it as a tx_json frame.
        /// Inbound frames of that type are decoded by RxJsonMessage.
        /// </summary>
        public void TxJson(string jsonCommand)
        {
            Logging.Log(JsonLoggingCategory, Logging.Level.Debug, String.Format("txJson:{0}", jsonCommand));

            if (jsonCommand.Length > 90)
                throw new Exception("json command string too long");

            String json = String.Format("{{\"CMD\":\"{0}\"}}", jsonCommand);

            Packet packet = new Packet();
            packet.Start(tx_json);

            packet.PutString(json);

            packet.Complete();
            TxPacket(packet);
        }
        #endregion
    }
}
