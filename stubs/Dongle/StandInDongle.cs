// Stand-in for the USB BLE dongle (a BGAPI module behind a serial port). Not the device: a plain
// replacement that lets Peldera's own BgLib, Bluetooth and Session code run above it. Plugged in,
// it lists itself in the WMI stand-in and answers Peldera's serial seam for its port name. It reads
// the BGAPI command frames Peldera writes and answers with the response and event frames the module
// would send, from its own state: scanning, connections, GATT discovery of the stand-in sensors in
// range, writes, notifications, RSSI and disconnects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace Peldera.Stubs
{
    public class StandInDongle : IDisposable
    {
        public const string PnpDeviceId = @"USB\VID_2458&PID_8000\STANDIN";

        // BGAPI error codes the module answers with.
        public const ushort DeviceInWrongState = 0x0181;
        public const ushort OutOfMemory = 0x0182;
        public const ushort NotConnected = 0x0186;
        public const ushort InvalidAttributeValueLength = 0x040D;
        public const ushort LocalHostTerminated = 0x0216;
        public const ushort RemoteUserTerminated = 0x0213;

        internal readonly object _lock = new object();
        readonly string _portName;
        readonly List<StandInSensor> _sensors = new List<StandInSensor>();
        readonly StandInSensor[] _connections = new StandInSensor[3];
        readonly List<byte> _commandBytes = new List<byte>();
        readonly List<byte> _answers = new List<byte>();
        bool _plugged;
        bool _open;
        bool _discovering;
        byte _discoverMode;
        ushort _scanInterval, _scanWindow;
        byte _activeScan;
        byte[] _connectingAddress;
        Timer _radio;

        public StandInDongle(string portName)
        {
            _portName = portName;
        }

        public string PortName { get { return _portName; } }
        public bool IsDiscovering { get { lock (_lock) return _discovering; } }
        public ushort ScanInterval { get { lock (_lock) return _scanInterval; } }
        public ushort ScanWindow { get { lock (_lock) return _scanWindow; } }
        public bool ActiveScan { get { lock (_lock) return _activeScan != 0; } }
        /// <summary>
        /// Every command frame received, as class and command id, in order.
        /// </summary>
        public KeyValuePair<byte, byte>[] Commands { get { lock (_lock) return _commands.ToArray(); } }
        readonly List<KeyValuePair<byte, byte>> _commands = new List<KeyValuePair<byte, byte>>();

        /// <summary>
        /// Sensors within radio range of this dongle.
        /// </summary>
        public void Add(StandInSensor sensor)
        {
            lock (_lock) { _sensors.Add(sensor); sensor._dongle = this; }
        }

        public void Remove(StandInSensor sensor)
        {
            lock (_lock)
            {
                DropLink(sensor, 0x0208); // connection timeout: the sensor went out of range
                _sensors.Remove(sensor);
                sensor._dongle = null;
            }
        }

        public void Plug()
        {
            lock (_lock) _plugged = true;
            SerialPorts.Plug(this);
            Win32SerialPorts.Plug(_portName, PnpDeviceId);
        }

        /// <summary>
        /// Pulls the dongle out: the open port fails, links drop and WMI reports the deletion.
        /// </summary>
        public void Pull()
        {
            lock (_lock)
            {
                _plugged = false;
                Reset();
                System.Threading.Monitor.PulseAll(_lock);
            }
            SerialPorts.Pull(this);
            Win32SerialPorts.Pull(_portName);
        }

        public void Dispose()
        {
            if (_plugged) Pull();
        }

        void Reset()
        {
            _open = false;
            _discovering = false;
            _connectingAddress = null;
            _commandBytes.Clear();
            _answers.Clear();
            for (int i = 0; i < _connections.Length; ++i)
                if (_connections[i] != null) { _connections[i].Disconnected(); _connections[i] = null; }
            if (_radio != null) { _radio.Dispose(); _radio = null; }
        }

        #region Serial port

        internal Stream Open()
        {
            lock (_lock)
            {
                if (!_plugged || _open) throw new IOException("port " + _portName + " cannot be opened");
                Reset();
                _open = true;
                _radio = new Timer(_ => Air(), null, 0, 50);
                return new Port(this);
            }
        }

        void Close(Port port)
        {
            lock (_lock)
            {
                if (port._closed) return;
                port._closed = true;
                Reset();
                System.Threading.Monitor.PulseAll(_lock);
            }
        }

        int Read(Port port, byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                while (_answers.Count == 0 && !port._closed && _plugged) System.Threading.Monitor.Wait(_lock);
                if (port._closed) return 0;
                if (!_plugged) throw new IOException("the device attached to the port is gone");
                int n = Math.Min(count, _answers.Count);
                _answers.CopyTo(0, buffer, offset, n);
                _answers.RemoveRange(0, n);
                return n;
            }
        }

        void Write(Port port, byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                if (port._closed || !_plugged) throw new IOException("port " + _portName + " is not open");
                _commandBytes.AddRange(buffer.Skip(offset).Take(count));
                // Only the low length byte is read. BGAPI carries three more length bits in the
                // first header byte, and this stub takes them as zero, so it frames command
                // payloads only up to 255 bytes.
                while (_commandBytes.Count >= 4 && _commandBytes.Count >= 4 + _commandBytes[1])
                {
                    var frame = _commandBytes.Take(4 + _commandBytes[1]).ToArray();
                    _commandBytes.RemoveRange(0, frame.Length);
                    Command(frame[2], frame[3], new Reader(frame, 4));
                }
                System.Threading.Monitor.PulseAll(_lock);
            }
        }

        class Port : Stream
        {
            readonly StandInDongle _dongle;
            internal bool _closed;

            internal Port(StandInDongle dongle) { _dongle = dongle; }

            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) { return _dongle.Read(this, buffer, offset, count); }
            public override void Write(byte[] buffer, int offset, int count) { _dongle.Write(this, buffer, offset, count); }
            protected override void Dispose(bool disposing) { _dongle.Close(this); base.Dispose(disposing); }
        }

        #endregion

        #region BGAPI

        internal class Reader
        {
            readonly byte[] _data;
            int _index;
            internal Reader(byte[] data, int index) { _data = data; _index = index; }
            internal byte U8() { return _data[_index++]; }
            internal ushort U16() { return (ushort)(U8() | (U8() << 8)); }
            internal byte[] Bytes(int n) { var r = _data.Skip(_index).Take(n).ToArray(); _index += n; return r; }
            internal byte[] Array() { return Bytes(U8()); }
        }

        static byte[] Frame(byte type, byte cls, byte command, IEnumerable<byte> payload)
        {
            var p = payload.ToArray();
            return new byte[] { type, (byte)p.Length, cls, command }.Concat(p).ToArray();
        }

        static IEnumerable<byte> U16(ushort value) { return new[] { (byte)value, (byte)(value >> 8) }; }

        void Response(byte cls, byte command, params byte[] payload) { _answers.AddRange(Frame(0x00, cls, command, payload)); }

        void Event(byte cls, byte command, IEnumerable<byte> payload) { _answers.AddRange(Frame(0x80, cls, command, payload)); }

        void Result(byte cls, byte command, ushort result, params byte[] after)
        {
            Response(cls, command, U16(result).Concat(after).ToArray());
        }

        void ConnectionResult(byte cls, byte command, byte connection, ushort result)
        {
            Response(cls, command, new[] { connection }.Concat(U16(result)).ToArray());
        }

        void Command(byte cls, byte command, Reader args)
        {
            _commands.Add(new KeyValuePair<byte, byte>(cls, command));
            switch ((cls << 8) | command)
            {
                case 0x0006: // system get_connections
                    Response(0, 6, (byte)_connections.Length);
                    for (byte c = 0; c < _connections.Length; ++c)
                        if (_connections[c] != null) ConnectionStatus(c, _connections[c]);
                    break;
                case 0x0607: // gap set_scan_parameters
                    // The scan parameters are stored only for tests to read. In the module,
                    // scanning follows the interval and window. Here, the radio timer reports
                    // every advertising sensor on each 50 ms tick, and active scanning brings no
                    // scan responses.
                    _scanInterval = args.U16(); _scanWindow = args.U16(); _activeScan = args.U8();
                    Result(6, 7, 0);
                    break;
                case 0x0602: // gap discover
                    if (_discovering || _connectingAddress != null) { Result(6, 2, DeviceInWrongState); break; }
                    _discoverMode = args.U8();
                    _discovering = true;
                    Result(6, 2, 0);
                    break;
                case 0x0604: // gap end_procedure
                    if (!_discovering && _connectingAddress == null) { Result(6, 4, DeviceInWrongState); break; }
                    _discovering = false;
                    _connectingAddress = null;
                    Result(6, 4, 0);
                    break;
                case 0x0603: // gap connect_direct
                    {
                        // Only the peer address is read. The address type and the connection
                        // interval, timeout and latency that connect_direct also carries are
                        // ignored, and ConnectionStatus reports fixed values in their place rather
                        // than the parameters a module would negotiate.
                        var address = args.Bytes(6);
                        int free = Array.IndexOf(_connections, null);
                        if (_connectingAddress != null) { Result(6, 3, DeviceInWrongState, 0); break; }
                        if (free < 0) { Result(6, 3, OutOfMemory, 0); break; }
                        // A connection attempt ends the discovery that was running.
                        _discovering = false;
                        _connectingAddress = address;
                        Result(6, 3, 0, (byte)free);
                        Air();
                        break;
                    }
                case 0x0300: // connection disconnect
                    {
                        byte connection = args.U8();
                        var sensor = Connected(connection);
                        ConnectionResult(3, 0, connection, sensor == null ? NotConnected : (ushort)0);
                        if (sensor != null) DropLink(sensor, LocalHostTerminated);
                        break;
                    }
                case 0x0301: // connection get_rssi
                    {
                        byte connection = args.U8();
                        var sensor = Connected(connection);
                        Response(3, 1, connection, sensor == null ? (byte)0 : (byte)sensor.Rssi);
                        break;
                    }
                case 0x0401: // attclient read_by_group_type
                    {
                        byte connection = args.U8();
                        ushort start = args.U16(), end = args.U16();
                        var type = args.Array();
                        var sensor = Connected(connection);
                        ConnectionResult(4, 1, connection, sensor == null ? NotConnected : (ushort)0);
                        if (sensor == null) break;
                        foreach (var group in sensor.Groups(start, end, type))
                            Event(4, 2, new[] { connection }.Concat(U16(group.Item1)).Concat(U16(group.Item2))
                                .Concat(new[] { (byte)group.Item3.Length }).Concat(group.Item3));
                        ProcedureCompleted(connection, 0, end);
                        break;
                    }
                case 0x0403: // attclient find_information
                    {
                        byte connection = args.U8();
                        ushort start = args.U16(), end = args.U16();
                        var sensor = Connected(connection);
                        ConnectionResult(4, 3, connection, sensor == null ? NotConnected : (ushort)0);
                        if (sensor == null) break;
                        foreach (var attribute in sensor.Attributes(start, end))
                            Event(4, 4, new[] { connection }.Concat(U16(attribute.Key))
                                .Concat(new[] { (byte)attribute.Value.Length }).Concat(attribute.Value));
                        ProcedureCompleted(connection, 0, end);
                        break;
                    }
                case 0x0406: // attclient write_command
                    {
                        byte connection = args.U8();
                        ushort handle = args.U16();
                        var data = args.Array();
                        var sensor = Connected(connection);
                        ConnectionResult(4, 6, connection, sensor == null ? NotConnected : (ushort)0);
                        // A write command gets no answer from the remote side, so one it refuses is
                        // simply lost.
                        if (sensor != null) sensor.Write(handle, data);
                        break;
                    }
                case 0x0405: // attclient attribute_write
                    {
                        byte connection = args.U8();
                        ushort handle = args.U16();
                        var data = args.Array();
                        var sensor = Connected(connection);
                        ConnectionResult(4, 5, connection, sensor == null ? NotConnected : (ushort)0);
                        if (sensor == null) break;
                        ushort result = sensor.Accepts(handle, data) ? (ushort)0 : InvalidAttributeValueLength;
                        ProcedureCompleted(connection, result, handle);
                        if (result == 0) sensor.Write(handle, data);
                        break;
                    }
                default:
                    // The module answers commands it does not know with nothing this stand-in needs.
                    break;
            }
        }

        void ProcedureCompleted(byte connection, ushort result, ushort handle)
        {
            Event(4, 1, new[] { connection }.Concat(U16(result)).Concat(U16(handle)));
        }

        void ConnectionStatus(byte connection, StandInSensor sensor)
        {
            // flags: connected | completed; interval 12, timeout 200, latency 0, no bond
            Event(3, 0, new[] { connection, (byte)0x05 }.Concat(sensor.Address).Concat(new byte[] { 0 })
                .Concat(U16(12)).Concat(U16(200)).Concat(U16(0)).Concat(new byte[] { 0xff }));
        }

        StandInSensor Connected(byte connection)
        {
            return connection < _connections.Length ? _connections[connection] : null;
        }

        internal byte ConnectionOf(StandInSensor sensor)
        {
            return (byte)Array.IndexOf(_connections, sensor);
        }

        /// <summary>
        /// Called by a connected sensor for each value it notifies.
        /// </summary>
        internal void Notify(StandInSensor sensor, ushort handle, byte[] value)
        {
            int connection = Array.IndexOf(_connections, sensor);
            if (connection < 0 || !_open) return;
            Event(4, 5, new[] { (byte)connection }.Concat(U16(handle)).Concat(new byte[] { 1, (byte)value.Length }).Concat(value));
            System.Threading.Monitor.PulseAll(_lock);
        }

        /// <summary>
        /// The link to a sensor ends, from either side, with the reason the module reports.
        /// </summary>
        internal void DropLink(StandInSensor sensor, ushort reason)
        {
            int connection = Array.IndexOf(_connections, sensor);
            if (connection < 0) return;
            _connections[connection] = null;
            sensor.Disconnected();
            Event(3, 4, new[] { (byte)connection }.Concat(U16(reason)));
            System.Threading.Monitor.PulseAll(_lock);
        }

        /// <summary>
        /// What the radio hears: advertisements while discovering, and the sensor a pending
        /// connect_direct waits for.
        /// </summary>
        void Air()
        {
            lock (_lock)
            {
                if (!_open) return;
                foreach (var sensor in _sensors.Where(s => s.IsAdvertising).ToArray())
                {
                    if (_connectingAddress != null && _connectingAddress.SequenceEqual(sensor.Address))
                    {
                        int free = Array.IndexOf(_connections, null);
                        _connectingAddress = null;
                        _connections[free] = sensor;
                        sensor.Connected();
                        ConnectionStatus((byte)free, sensor);
                    }
                    // Limited discovery (mode 0) reports only sensors in limited discoverable mode,
                    // which these are not.
                    else if (_discovering && _discoverMode != 0)
                    {
                        var data = sensor.AdvertisingData();
                        Event(6, 0, new[] { (byte)sensor.Rssi, (byte)0 }.Concat(sensor.Address)
                            .Concat(new byte[] { 0, 0xff, (byte)data.Length }).Concat(data));
                    }
                }
                System.Threading.Monitor.PulseAll(_lock);
            }
        }

        #endregion
    }
}
