using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.Web.Script.Serialization;

using Peldera.Serial;

using System.Management;

namespace Peldera.Bluetooth {
    public class Uuid
    {
        private byte[] _data; // private copy of the data
        /// <summary>
        /// Builds a Uuid from bytes stored in the opposite order, e.g. {1, 2, 3} becomes {3, 2, 1}.
        /// The caller's array is cloned first and never modified.
        /// </summary>
        public static Uuid NewFromReversedData(byte[] reversedData)
        {
            // make a copy and reverse it
            byte[] data = (byte[])reversedData.Clone();
            Array.Reverse(data);
            
            // create the uuid
            return new Uuid(data);
        }

        /// <summary>
        /// Returns the internal array itself, not a copy. Writing to it changes this Uuid's
        /// equality and hash code.
        /// </summary>
        public byte[] data {
            get { return _data; }
        }

        // constructs the uuid from a string containing the hex representation of the uuid
        public Uuid(string uuidString)
        {
            // strip the hyphens
            string cleanedUuidString = uuidString.Replace("-", "");

            // parse the string as hex
            List<byte> byteList = new List<byte>();
            int stringLength = cleanedUuidString.Length;
            // Hyphens are removed and each pair of characters becomes one byte, so "0a-0b" gives
            // {0x0a, 0x0b}. Any length is accepted. With an odd count, the last character is
            // dropped because of integer division. Non-hex characters make Convert.ToInt32 throw.
            for (int i = 0; i < stringLength / 2; i++)
            {
                // parse the next byte as hex
                string byteString = cleanedUuidString.Substring(i * 2, 2);
                byte b = (byte)Convert.ToInt32(byteString, 16);
                byteList.Add(b);
            }

            // convert the list of bytes to an array of bytes
            _data = byteList.ToArray();
        }

        public Uuid(byte[] data)
        {
            // Cloned so that later changes to the caller's array cannot change this Uuid.
            _data = (byte[])data.Clone();
        }

        public byte[] ReversedData()
        {
            // copy and reverse the data
            var data = (byte[]) _data.Clone();
            Array.Reverse(data);

            return data;
        }

        public override bool Equals(object obj)
        {
            // "as" yields null for any other type, so those compare unequal.
            return Equals(obj as Uuid);
        }
        public bool Equals(Uuid uuid){
            // null is not equal
            if(uuid == null){
                return false;
            }

            // otherwise, compare the data
            return _data.SequenceEqual(uuid._data);
        }

        /// <summary>
        /// Equal byte sequences always give equal hashes, which keeps this consistent with Equals.
        /// For {1, 2}: 13*2=26, then 17*26+1=443, then 17*443+2=7533.
        /// </summary>
        public override int GetHashCode()
        {
            // run through bytes and hash together
            int hash = 13 * _data.Length;
            for(int i = 0; i < _data.Length; i++)
            {
                hash = 17*hash + _data[i];
            }

            return hash;
        }

        private void Format(StringBuilder builder, byte[] data, int index, int count)
        {
            for (int i = index; i < index+count; i++)
            {
                // Writes two lowercase hex digits per byte, e.g. 0x0a becomes "0a".
                builder.AppendFormat("{0:x2}", data[i]);
            }
        }

        /// <summary>
        /// Sixteen bytes print as 8-4-4-4-12 hex digit groups in stored byte order. Any other
        /// length prints in stored order too, e.g. "2902", so new Uuid(string) reads it back.
        /// </summary>
        public override string ToString()
        {
            // special hack to print out uuid
            if (_data.Length == 16)
            {
                StringBuilder builder = new StringBuilder();
                Format(builder, _data, 0, 4);
                builder.Append("-");
                Format(builder, _data, 4, 2);
                builder.Append("-");
                Format(builder, _data, 6, 2);
                builder.Append("-");
                Format(builder, _data, 8, 2);
                builder.Append("-");
                Format(builder, _data, 10, 6);

                return builder.ToString();
            }

            // otherwise, print out a string format
            return ByteFormatter.Format(ReversedData(), "");
        }
    }

    internal class Dongle : IDongle {
        public const string DongleLoggingCategory = "Peldera.Bluetooth.Dongle";

        /// <summary>
        /// These are prefixes, not full IDs. They can be replaced through PnpDeviceIds.
        /// </summary>
        internal string[] _PnpDeviceIds = new string[] { "USB\\VID_2458&PID_8000" };
        public string[] PnpDeviceIds {
            get { return _PnpDeviceIds; }
            set { _PnpDeviceIds = value; }
        }

        internal IDongleClient _client;
        public IDongleClient client {
            get { return _client; }
            set { _client = value; }
        }

        internal Dispatcher _dispatcher;
        public Dongle()
        {
            // WMI callbacks are marshalled to this dispatcher. Construct on the thread that should
            // run the handlers and the client callbacks.
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public bool IsPnpDeviceIdSupported(string pnpDeviceId)
        {
            foreach (string supportedPnpDeviceId in PnpDeviceIds) {
                // A prefix match, so IDs with a longer device-instance suffix still match. The
                // comparison is case-sensitive.
                if (pnpDeviceId.StartsWith(supportedPnpDeviceId)) {
                    return true;
                }
            }

            return false;
        }

        public string FindSerialPortName()
        {
            // Returns the DeviceID of the first matching port only, or null when none matches.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_SerialPort");

            foreach (ManagementObject serialPort in searcher.Get()) {
                var pnpDeviceId = serialPort["PNPDeviceID"].ToString();
                if (IsPnpDeviceIdSupported(pnpDeviceId)) {
                    // Status is supposedly always nil: just leave it out of the filter
                    var status = serialPort["Status"];

                    // Apparently LastErrorCode is always nil: just ignore it
                    var lastErrorCode = serialPort["LastErrorCode"];

                    // Not a string: just ignore it
                    var errorDescription = serialPort["ErrorDescription"];

                    // Apparently error cleared is 0: just ignore it
                    var errorCleared = serialPort["ErrorCleared"];

                    // DeviceID - 'COM5'
                    string deviceId = serialPort["DeviceID"].ToString();

                    return deviceId;
                }
            }

            return null;
        }

        internal ManagementEventWatcher _serialPortCreationEventWatcher;
        internal ManagementEventWatcher _serialPortDeletionEventWatcher;
        internal string _serialPortName;

        public void Start()
        {
            if (_serialPortCreationEventWatcher == null) {
                CreateSerialPortEventWatchers();
            }

            // always start watching for creation events
            StartWatchingForSerialPortCreationEvents();

            // then check whether the serial port already exists since one may be created after we query for a serial port and before
            // we start watching for changes
            var serialPortName = FindSerialPortName();
            // The creation watcher already runs at this point, so a port created after this query
            // is still reported. Both paths end in the same handler, which queries again.
            if (serialPortName != null) {
                // note: we do this in a dispatched call to prevent hangs in the serial port monitor loop
                // this path is rare
                Logging.Log(DongleLoggingCategory, Logging.Level.Debug, "dongle serial port found when dongle monitor started");
                // Queued with a priority, the one form Mono's Dispatcher implements, so the handler
                // runs on the dispatcher after Start returns.
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => SerialPortCreationHandlerOnMainThread()));
            }
        }

        public void Stop()
        {
            // Requires Start to have created the watchers.
            _serialPortCreationEventWatcher.Stop();
            _serialPortDeletionEventWatcher.Stop();

            _serialPortName = null;
        }

        private void CreateSerialPortEventWatchers()
        {
            var computerManagementNamespaceScope = new ManagementScope(@"root\CIMV2");
            // Enables privileges on the WMI connection for this scope.
            computerManagementNamespaceScope.Options.EnablePrivileges = true;

            {
                var query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                // WMI polls at this interval, so an arrival or removal can be reported about a
                // second late.
                query.WithinInterval = new TimeSpan(0, 0, 1);
                // Matches every serial port, so the handlers query again to decide whether it is
                // the dongle.
                query.Condition = @"TargetInstance ISA 'Win32_SerialPort'";

                _serialPortCreationEventWatcher = new ManagementEventWatcher(computerManagementNamespaceScope, query);
                _serialPortCreationEventWatcher.EventArrived += new EventArrivedEventHandler(SerialPortCreationHandler);
            }

            {
                var query = new WqlEventQuery();
                query.EventClassName = "__InstanceDeletionEvent";
                query.WithinInterval = new TimeSpan(0, 0, 1);
                query.Condition = @"TargetInstance ISA 'Win32_SerialPort'";

                _serialPortDeletionEventWatcher = new ManagementEventWatcher(computerManagementNamespaceScope, query);
                _serialPortDeletionEventWatcher.EventArrived += new EventArrivedEventHandler(SerialPortDeletionHandler);
            }
        }

        private void StartWatchingForSerialPortCreationEvents()
        {
            Logging.Log(DongleLoggingCategory, Logging.Level.Debug, "watching for dongle serial port creation");
            _serialPortCreationEventWatcher.Start();
            // Exactly one watcher runs at a time. Creation is watched while _serialPortName is
            // null, and deletion while it is set.
            _serialPortDeletionEventWatcher.Stop();
            
        }

        private void StartWatchingForSerialPortDeletionEvents()
        {
            Logging.Log(DongleLoggingCategory, Logging.Level.Debug, "watching for dongle serial port deletion");
            _serialPortCreationEventWatcher.Stop();
            _serialPortDeletionEventWatcher.Start();
        }

        private void SerialPortCreationHandlerOnMainThread()
        {
            Logging.Log(DongleLoggingCategory, Logging.Level.Debug, "serial port creation event");

            // check whether it's the dongle
            Logging.Log(DongleLoggingCategory, Logging.Level.Debug, "checking for a dongle serial port");
            var serialPortName = FindSerialPortName();
            if (serialPortName == null) {
                return;
            }
            Logging.Log(DongleLoggingCategory, Logging.Level.Information, String.Format("dongle found on serial port {0}", serialPortName));

            // record data about the serial port
            _serialPortName = serialPortName;

            // start watching for deletion events
            StartWatchingForSerialPortDeletionEvents();

            // let the client know
            if (_client != null) {
                client.DongleFound(_serialPortName);
            }
        }

        private void SerialPortCreationHandler(object sender, EventArrivedEventArgs e)
        {
            // Runs on a WMI thread; the handler is queued to the dispatcher.
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => SerialPortCreationHandlerOnMainThread()));
        }

        private void SerialPortDeletionHandlerOnMainThread()
        {
            Logging.Log(DongleLoggingCategory, Logging.Level.Debug, "dongle serial port deletion event");

            // check whether event is for our port being deleted
            if (_serialPortName != null) {
                // check whether our serial port is still available
                bool _SerialPortStillAvailable = false;

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_SerialPort");
                
                foreach (ManagementObject serialPort in searcher.Get()) {
                    var pnpDeviceId = serialPort["PNPDeviceID"].ToString();
                    if (IsPnpDeviceIdSupported(pnpDeviceId)) {
                        string deviceId = serialPort["DeviceID"].ToString();
                        // Deleting some other serial port also raises this event. Only the
                        // recorded port disappearing counts as removal.
                        if (deviceId == _serialPortName) {
                            _SerialPortStillAvailable = true;
                            break;
                        }
                    }
                }

                // if serial port is no longer available, then the dongle has been removed
                if (!_SerialPortStillAvailable) {
                    Logging.Log(DongleLoggingCategory, Logging.Level.Debug, "dongle serial port no longer found (dongle may have been reset or removed)");

                    // stop watching for deletion events -- restart the dongle monitor to handle the case where the dongle was reset
                    // and resume watching after the dongle is recognized again
                    var serialPortName = _serialPortName;
                    _serialPortName = null;
                    // If the dongle was only reset, its port reappears and the creation handler
                    // reports it again.
                    StartWatchingForSerialPortCreationEvents();

                    // let the client know
                    if (_client != null) {
                        client.DongleRemoved(serialPortName);
                    }
                }
            }
        }

        private void SerialPortDeletionHandler(object sender, EventArrivedEventArgs e)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => SerialPortDeletionHandlerOnMainThread()));
        }

        internal bool disposed; // to detect multiple calls to dispose

        public void Dispose()
        {
            // dispose of all unpaged objects
            Dispose(true);

            // supress any finization, which isn't required since our resources are all disposed of
            GC.SuppressFinalize(this);
        }

        // protected implementation of dispose pattern
        // pass true if being called from a dispose call
        protected virtual void Dispose(bool disposing)
        {
            // only dispose once
            if (disposed) return;

            // if disposing is true, we are being from a dispose call and can dispose of all our resources
            if (disposing) {
                // dispose of any disposable resources
                if (_serialPortCreationEventWatcher != null) {
                    _serialPortCreationEventWatcher.Dispose();
                }
                if (_serialPortDeletionEventWatcher != null) {
                    _serialPortDeletionEventWatcher.Dispose();
                }
            }

            // mark the object as being disposed
            disposed = true;
        }
    }
}
