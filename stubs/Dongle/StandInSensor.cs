// Stand-in for the posture sensor, as the stand-in dongle reaches it over the air. Not the device:
// a plain replacement that advertises, serves the GATT layout Peldera's services look for (the
// Peldera, bulk-transfer and radar services, UUIDs from Profile) and speaks the bulk-transfer
// control records and the ZO frames. Every answer comes from its own state, which the frames
// change: settings written are read back, uploaded pages come from the records it holds, erased and
// transferred firmware lands in its storage and a committed image changes its update metadata.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Peldera.Bluetooth;
using Peldera.Session;

namespace Peldera.Stubs
{
    public class StandInSensor
    {
        const int PageSize = Constants.EEPROM_PAGE_SIZE;

        internal StandInDongle _dongle;
        static readonly Profile _profile = new Profile();

        #region State

        public readonly byte[] Address;
        public readonly bool Mtu19;
        public string Name;
        public bool Pressed;
        /// <summary>
        /// The signal strength stays at whatever this field holds, both in advertisements and in
        /// get_rssi answers, rather than varying as a received signal would.
        /// </summary>
        public sbyte Rssi = -58;
        public bool IsConnected { get; private set; }
        public bool StorageMode;

        public ushort Major = 1, Minor = 2;
        public uint Capabilities = Constants.CAPABILITY_UPDATE | Constants.CAPABILITY_ENCRYPTED | Constants.CAPABILITY_TEMPERATURE;
        public byte[] HardwareId = { 0x10, 0x32, 0x54, 0x76, 0x98, 0xba, 0xdc, 0xfe };
        public byte[] SoftId = new byte[Constants.METADATA_SOFT_ID_LENGTH];
        public double? RtcOffset; // device clock minus host clock, once set
        public readonly DateTime Booted = DateTime.Now;
        public bool Quiet;
        public uint SensingTime;
        public byte Communication = Constants.COMMUNICATION_UPLOAD;
        public float BatteryVoltage = 3.9f, ChargeCurrent = 0.125f, SystemCurrent = 0.0625f, Temperature = 31.5f;
        public bool UsbPower = true, Charging = true;
        public double BatteryCharge = 0.8;
        public byte[] TouchSettings = { 1, 2, 3, 4, 5, 6 };
        public bool AccelerometerLowPower;
        public byte AccelerometerRate = 2, AccelerometerScale = 1;
        public float HoldDuration = 2, VibrateOn = 0.5f, VibrateOff = 0.25f;
        public byte VibrateCycles = 3, VibrateLevel = 50;
        public byte PluginInactive, TouchInactive;
        public bool DebugLock;
        public uint Logging = Constants.LOGGING_DIAGNOSTICS;
        public uint ResetCause = 1, ResetTime;
        public uint StackContent = 512, StackDepth = 384;
        public short[] Acceleration = { 0, 0, 2048 }; // raw, 2048 per g
        public short[] SelfTestOffset = { 300, -300, 600 };
        public uint RtcTicks = 32768;
        public ushort TestPackets;
        public double[] LastMotor;     // duration, level, reverse
        public double[] LastIndicator; // duration, style, red, green, blue, pause or current
        public RestartMode? LastRestart;
        public readonly Metadata[] Metadatas = { new Metadata { type = 0, version = 2, revision = 1, length = 32 }, new Metadata { type = 1, version = 2, revision = 1, length = 32 } };
        public readonly byte[] Storage = new byte[256 * 1024];
        public readonly List<byte[]> SensingRecords = new List<byte[]>();
        public readonly List<byte[]> DiagnosticRecords = new List<byte[]>();
        public int UploadedPages;
        public readonly List<string> JsonCommands = new List<string>();

        public class Metadata
        {
            public byte type;
            public uint version, revision, length, time, flags;
            public byte[] digest = new byte[20], iv = new byte[16], encryptedDigest = new byte[20];
        }

        #endregion

        /// <summary>
        /// A sensor whose firmware lacks the radar ping characteristic is built with ping false.
        /// </summary>
        public StandInSensor(string name, byte lastAddressByte, bool mtu19 = false, bool ping = true)
        {
            Name = name;
            Address = new byte[] { lastAddressByte, 0x5a, 0x4f, 0x00, 0x24, 0xc0 };
            Mtu19 = mtu19;
            BuildGatt(ping);
        }

        protected object Sync { get { return (object)_dongle?._lock ?? this; } }

        /// <summary>
        /// Adds a sensing record (time since 2000 in seconds, raw axes) to the sensor's log.
        /// </summary>
        public void LogSensing(double time, short x, short y, short z)
        {
            var p = new Packet();
            p.PutTimeInterval(time); p.PutUInt8(0); p.PutUInt16((ushort)x); p.PutUInt16((ushort)y); p.PutUInt16((ushort)z);
            lock (Sync) { SensingRecords.Add(p.data); Upload(); }
        }

        /// <summary>
        /// Adds a diagnostic record of a catalog type with its packed arguments to the log.
        /// </summary>
        public void LogDiagnostic(double time, ushort type, byte[] args)
        {
            var p = new Packet();
            p.PutTimeInterval(time); p.PutUInt8((byte)(args.Length + 2)); p.PutUInt16(type); p.PutData(args);
            lock (Sync) { DiagnosticRecords.Add(p.data); Upload(); }
        }

        /// <summary>
        /// Answers a JSON command frame; the JSON command set itself is not this stand-in's.
        /// </summary>
        protected virtual Dictionary<string, object> Json(Dictionary<string, object> command)
        {
            return new Dictionary<string, object>
            {
                { "CMD", command["CMD"] }, { "ERROR", "unknown command" },
                { "HWID", ByteFormatter.Format(HardwareId, "") }, { "BATTERY", BatteryVoltage },
            };
        }

        #region Advertising and link

        internal bool IsAdvertising { get { return !IsConnected && !StorageMode; } }

        internal byte[] AdvertisingData()
        {
            var name = System.Text.Encoding.UTF8.GetBytes(Name + (Pressed ? "*" : ""));
            var uuid = ServiceUuid(0x0001).ReversedData();
            // The flags, the 128-bit service UUID list and the complete name are packed with no
            // check against the 31-byte limit of BLE advertising data. With 23 bytes of fixed
            // fields, a name (with its pressed marker) longer than 8 bytes gives data no real
            // advertiser could send.
            return new byte[] { 2, 0x01, 0x06, 17, 0x07 }.Concat(uuid)
                .Concat(new[] { (byte)(name.Length + 1), (byte)0x09 }).Concat(name).ToArray();
        }

        internal void Connected()
        {
            IsConnected = true;
        }

        internal void Disconnected()
        {
            IsConnected = false;
            foreach (var c in _characteristics) c.notifying = false;
            _server = null;
            _clientQueue.Clear();
            _clientInFlight = null;
            _uploadInFlight = null;
        }

        void DropLink(ushort reason)
        {
            if (_dongle != null) _dongle.DropLink(this, reason);
        }

        #endregion

        #region GATT

        class Characteristic
        {
            internal ushort id, valueHandle, cccdHandle;
            internal int maxLength;
            internal bool notifying;
        }

        readonly List<Tuple<ushort, ushort, byte[]>> _services = new List<Tuple<ushort, ushort, byte[]>>();
        readonly List<KeyValuePair<ushort, byte[]>> _attributes = new List<KeyValuePair<ushort, byte[]>>();
        readonly List<Characteristic> _characteristics = new List<Characteristic>();
        Characteristic _hostControl, _hostData, _pelderaControl, _pelderaData, _ping;

        static readonly byte[] PrimaryService = { 0x00, 0x28 }, CharacteristicDeclaration = { 0x03, 0x28 }, Cccd = { 0x02, 0x29 };

        static Uuid ServiceUuid(ushort id) { return _profile.CustomUuid(id); }

        int ChunkLength { get { return Mtu19 ? 19 : 20; } }

        void BuildGatt(bool ping)
        {
            ushort mtu = (ushort)(Mtu19 ? 0x10 : 0);
            Service(0x0001, Char(0x1001, 20, true), Char(0x1002, 1, false));
            Service((ushort)(0x0002 + mtu),
                _hostControl = Char((ushort)Profile.Characteristic.HostControl, 12, true),
                _hostData = Char((ushort)(Mtu19 ? Profile.Characteristic.HostDataMtu : Profile.Characteristic.HostData), ChunkLength, false),
                _pelderaControl = Char((ushort)Profile.Characteristic.PelderaControl, 12, true),
                _pelderaData = Char((ushort)(Mtu19 ? Profile.Characteristic.PelderaDataMtu : Profile.Characteristic.PelderaData), ChunkLength, true));
            _ping = Char((ushort)(0x0301 + mtu), ChunkLength, true);
            Service((ushort)(0x0003 + mtu), ping ? new[] { _ping } : new Characteristic[0]);
        }

        Characteristic Char(ushort id, int maxLength, bool notify)
        {
            var c = new Characteristic { id = id, maxLength = maxLength, cccdHandle = (ushort)(notify ? 1 : 0) };
            _characteristics.Add(c);
            return c;
        }

        void Service(ushort id, params Characteristic[] characteristics)
        {
            ushort start = (ushort)(_attributes.Count + 1);
            _attributes.Add(new KeyValuePair<ushort, byte[]>(start, PrimaryService));
            foreach (var c in characteristics)
            {
                _attributes.Add(new KeyValuePair<ushort, byte[]>((ushort)(_attributes.Count + 1), CharacteristicDeclaration));
                c.valueHandle = (ushort)(_attributes.Count + 1);
                _attributes.Add(new KeyValuePair<ushort, byte[]>(c.valueHandle, ServiceUuid(c.id).ReversedData()));
                if (c.cccdHandle == 0) continue;
                c.cccdHandle = (ushort)(_attributes.Count + 1);
                _attributes.Add(new KeyValuePair<ushort, byte[]>(c.cccdHandle, Cccd));
            }
            _services.Add(Tuple.Create(start, (ushort)_attributes.Count, ServiceUuid(id).ReversedData()));
        }

        internal IEnumerable<Tuple<ushort, ushort, byte[]>> Groups(ushort start, ushort end, byte[] type)
        {
            if (!type.SequenceEqual(PrimaryService)) return Enumerable.Empty<Tuple<ushort, ushort, byte[]>>();
            return _services.Where(s => s.Item1 >= start && s.Item2 <= end);
        }

        internal IEnumerable<KeyValuePair<ushort, byte[]>> Attributes(ushort start, ushort end)
        {
            return _attributes.Where(a => a.Key >= start && a.Key <= end);
        }

        internal bool Accepts(ushort handle, byte[] data)
        {
            var c = _characteristics.FirstOrDefault(x => x.valueHandle == handle);
            return c == null ? handle <= _attributes.Count && data.Length <= 2 : data.Length <= c.maxLength;
        }

        void Notify(Characteristic c, byte[] value)
        {
            if (c.notifying && _dongle != null) _dongle.Notify(this, c.valueHandle, value);
        }

        internal void Write(ushort handle, byte[] data)
        {
            var cccd = _characteristics.FirstOrDefault(c => c.cccdHandle == handle);
            if (cccd != null) { cccd.notifying = data.Length > 0 && (data[0] & 1) != 0; return; }
            if (!Accepts(handle, data)) return;
            if (handle == _hostControl.valueHandle) ServerControl(Control.Parse(data));
            else if (handle == _hostData.valueHandle) ServerData(data);
            else if (handle == _pelderaControl.valueHandle) ClientAcknowledge(Control.Parse(data));
            else if (handle == _ping.valueHandle) Ping(data);
        }

        #endregion

        #region Bulk transfer

        class Control
        {
            internal byte command, action, result, identifier;
            internal ushort length, crc;
            internal uint address;

            internal static Control Parse(byte[] data)
            {
                var p = new Packet(data) { byteOrder = Packet.ByteOrder.LittleEndian };
                return new Control
                {
                    command = p.GetUInt8(), action = p.GetUInt8(), result = p.GetUInt8(), identifier = p.GetUInt8(),
                    length = p.GetUInt16(), crc = p.GetUInt16(), address = p.GetUInt32()
                };
            }

            internal byte[] Bytes()
            {
                var p = new Packet { byteOrder = Packet.ByteOrder.LittleEndian };
                p.PutUInt8(command); p.PutUInt8(action); p.PutUInt8(result); p.PutUInt8(identifier);
                p.PutUInt16(length); p.PutUInt16(crc); p.PutUInt32(address);
                return p.data;
            }
        }

        const byte ExecuteOnClient = 1, ExecuteOnServer = 2, Update = 1, Success = 1, Failure = 2;

        Control _server;
        List<byte> _serverData;
        readonly List<byte> _clientQueue = new List<byte>();
        Control _clientInFlight;
        byte _clientIdentifier;
        readonly List<Action> _afterStatus = new List<Action>();

        void ServerControl(Control control)
        {
            if (control.command != ExecuteOnServer) return;
            _server = control;
            _serverData = new List<byte>();
            if (control.length == 0) ServerData(new byte[0]);
        }

        void ServerData(byte[] chunk)
        {
            if (_server == null) return;
            _serverData.AddRange(chunk);
            if (_serverData.Count < _server.length) return;
            var control = _server;
            var data = _serverData.Take(control.length).ToArray();
            _server = null;
            control.result = Crc.Crc16(data) == control.crc ? Success : Failure;
            if (control.result == Success)
            {
                if (control.action == Update) Array.Copy(data, 0, Storage, control.address, data.Length);
                else Evaluate(data);
            }
            Notify(_hostControl, control.Bytes());
            foreach (var action in _afterStatus) action();
            _afterStatus.Clear();
            SendToClient();
        }

        protected void Reply(Packet frame)
        {
            _clientQueue.AddRange(frame.data);
        }

        protected void SendToClient()
        {
            if (_clientInFlight != null || _clientQueue.Count == 0 || !IsConnected) return;
            int length = Math.Min(_clientQueue.Count, Constants.BULK_TRANSFER_MAX_CHUNKS * ChunkLength);
            var data = _clientQueue.Take(length).ToList();
            _clientQueue.RemoveRange(0, length);
            _clientInFlight = new Control { command = ExecuteOnClient, identifier = ++_clientIdentifier, length = (ushort)length, crc = Crc.Crc16(data) };
            Notify(_pelderaControl, _clientInFlight.Bytes());
            while (data.Count % ChunkLength != 0) data.Add(0);
            for (int offset = 0; offset < data.Count; offset += ChunkLength)
                Notify(_pelderaData, data.Skip(offset).Take(ChunkLength).ToArray());
        }

        void ClientAcknowledge(Control control)
        {
            if (_clientInFlight == null || control.identifier != _clientInFlight.identifier) return;
            _clientInFlight = null;
            SendToClient();
        }

        #endregion

        #region ZO frames

        /// <summary>
        /// Runs every well-formed frame in the data, in order.
        /// </summary>
        void Evaluate(byte[] data)
        {
            int index = 0;
            while (index + 8 <= data.Length)
            {
                if (data[index] != 'Z' || data[index + 1] != 'O') { ++index; continue; }
                int length = (data[index + 4] << 8) | data[index + 5];
                if (index + 8 + length > data.Length) break;
                ushort crc = (ushort)((data[index + 6 + length] << 8) | data[index + 7 + length]);
                if (crc != Crc.Crc16(data.Skip(index).Take(6 + length))) { ++index; continue; }
                ushort type = (ushort)((data[index + 2] << 8) | data[index + 3]);
                var payload = new Packet(data.Skip(index + 6).Take(length));
                try
                {
                    Frame(type, payload);
                }
                catch (Exception)
                {
                    // A frame cut short is ignored, as the firmware does.
                }
                index += 8 + length;
            }
        }

        void Frame(ushort type, Packet p)
        {
            switch (type)
            {
                case Constants.PACKET_GET_PROPERTY: GetProperties(p); break;
                case Constants.PACKET_SET_PROPERTY: SetProperties(p); break;
                case Constants.PACKET_MINT:
                    if (p.GetUInt8() == 0 && System.Text.Encoding.ASCII.GetString(p.GetData(4)) == "mint")
                    {
                        var softId = p.GetData(p.GetUInt8());
                        SoftId = new byte[Constants.METADATA_SOFT_ID_LENGTH];
                        Array.Copy(softId, SoftId, Math.Min(softId.Length, SoftId.Length));
                    }
                    break;
                case Constants.PACKET_UPLOAD: UploadAcknowledge(p.GetUInt16(), p.GetUInt16()); break;
                case Constants.PACKET_MOTOR_ON: LastMotor = new double[] { p.GetTimeInterval(), p.GetUInt8(), p.GetBool() ? 1 : 0 }; break;
                case Constants.PACKET_INDICATOR_ON_V0:
                    LastIndicator = new double[] { p.GetTimeInterval(), p.GetUInt8(), p.GetUInt8(), p.GetUInt8(), p.GetUInt8(), p.GetUInt8() };
                    break;
                case Constants.PACKET_INDICATOR_ON:
                    LastIndicator = new double[] { p.GetTimeInterval(), p.GetUInt8(), p.GetUInt8(), p.GetUInt8(), p.GetUInt8(), p.GetUInt32() };
                    break;
                case Constants.PACKET_UPDATE_ERASE:
                    {
                        uint address = p.GetUInt32(), length = p.GetUInt32();
                        for (uint i = address; i < address + length && i < Storage.Length; ++i) Storage[i] = 0xff;
                        break;
                    }
                case Constants.PACKET_UPDATE_COMMIT: Commit(p); break;
                case Constants.PACKET_BLUETOOTH_TEST:
                    // The direct test mode runs for the duration given; at 625 us a packet.
                    TestPackets = (ushort)Math.Min(ushort.MaxValue, p.GetTimeInterval() * 1600);
                    break;
                case Constants.PACKET_ENTER_MODE:
                    if (p.GetUInt8() == 1) { Goodbye(1); StorageMode = true; _afterStatus.Add(() => DropLink(StandInDongle.RemoteUserTerminated)); }
                    break;
                case Constants.PACKET_RESTART:
                    LastRestart = (RestartMode)p.GetUInt8();
                    ResetCause = LastRestart == RestartMode.Graceful ? 2u : 4u;
                    ResetTime = (uint)Now();
                    _afterStatus.Add(() => DropLink(0x0208));
                    break;
                case Constants.PACKET_DISCONNECT:
                    Goodbye(0);
                    _afterStatus.Add(() => DropLink(StandInDongle.RemoteUserTerminated));
                    break;
                case Constants.LP_PACKET_JSON:
                    {
                        var command = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(p.GetString());
                        JsonCommands.Add((string)command["CMD"]);
                        var reply = new Packet();
                        reply.Start(Constants.LP_PACKET_JSON);
                        reply.PutString(new JavaScriptSerializer().Serialize(Json(command)));
                        reply.Complete();
                        Reply(reply);
                        break;
                    }
            }
        }

        double Now()
        {
            return RtcOffset.HasValue ? Epoch.ToDouble(DateTime.Now) + RtcOffset.Value : (DateTime.Now - Booted).TotalSeconds;
        }

        void GetProperties(Packet p)
        {
            var r = new Packet();
            r.Start(Constants.PACKET_GET_PROPERTY);
            while (p.GetRemaining() > 0)
            {
                byte id = p.GetUInt8();
                r.PutUInt8(id);
                switch (id)
                {
                    case 1: r.PutUInt16(Major); r.PutUInt16(Minor); r.PutUInt32(Metadatas[0].revision); r.PutUInt32(Capabilities); break;
                    case 2: r.PutTimeInterval(Now()); r.PutBool(RtcOffset.HasValue); break;
                    case 3: r.PutBool(Quiet); break;
                    case 4: r.PutUInt32(SensingTime); break;
                    case 5: r.PutData(HardwareId); break;
                    case 6: r.PutUInt8(Communication); break;
                    case 7:
                    case 23:
                        r.PutFloat16(BatteryVoltage); r.PutBool(UsbPower); r.PutBool(Charging);
                        r.PutFloat16(ChargeCurrent); r.PutFloat16(SystemCurrent); r.PutFloat64(BatteryCharge);
                        if (id == 23) r.PutFloat16(Temperature);
                        break;
                    case 8:
                        r.PutUInt8(2);
                        StorageState(r, Constants.PAGE_SENSING, 5, Constants.STORAGE_SENSING_START, Constants.STORAGE_SENSING_COUNT, SensingRecords, 13, 1);
                        StorageState(r, Constants.PAGE_DIAGNOSTICS, 4, Constants.STORAGE_DIAGNOSTICS_START, Constants.STORAGE_DIAGNOSTICS_COUNT, DiagnosticRecords, 0, 0);
                        break;
                    case 9:
                    case 22:
                        foreach (var m in Metadatas)
                        {
                            r.PutUInt8(m.type); r.PutUInt32(m.version); r.PutUInt32(m.revision); r.PutUInt32(m.length); r.PutUInt32(m.time); r.PutData(m.digest);
                            if (id == 22 && m.version > 2) { r.PutUInt32(m.flags); r.PutData(m.iv); r.PutData(m.encryptedDigest); }
                        }
                        break;
                    case 10:
                        {
                            uint address = p.GetUInt32(), length = p.GetUInt32(), count = p.GetUInt32();
                            r.PutUInt32(address); r.PutUInt32(length); r.PutUInt32(count);
                            for (uint n = 0; n < count; ++n)
                                r.PutUInt32(Crc.Crc16(Storage.Skip((int)(address + n * PageSize)).Take((int)Math.Min(PageSize, Math.Max(0, length - n * PageSize)))));
                            break;
                        }
                    case 11: r.PutData(TouchSettings); break;
                    case 12: r.PutUInt16(TestPackets); break;
                    case 13: r.PutBool(AccelerometerLowPower); r.PutUInt8(AccelerometerRate); r.PutUInt8(AccelerometerScale); break;
                    case 14: r.PutUInt8(PluginInactive); break;
                    case 15: r.PutUInt8(TouchInactive); break;
                    case 16: r.PutData(SoftId); break;
                    case 17: r.PutUInt32(StackContent); r.PutUInt32(StackDepth); break;
                    case 18:
                        foreach (var a in SelfTestOffset.Zip(Acceleration, (o, a) => (short)(a + o))) r.PutUInt16((ushort)a);
                        foreach (var a in Acceleration) r.PutUInt16((ushort)a);
                        break;
                    case 19: r.PutUInt32(RtcTicks); break;
                    case 20: r.PutFloat16(HoldDuration); r.PutUInt8(VibrateCycles); r.PutUInt8(VibrateLevel); r.PutFloat16(VibrateOn); r.PutFloat16(VibrateOff); break;
                    case 21: r.PutBool(DebugLock); break;
                    case 24: r.PutUInt32(Logging); break;
                    case 25: r.PutUInt32(ResetCause); r.PutUInt32(ResetTime); break;
                    case 30: r.PutUInt32(p.GetUInt32()); break;
                    default:
                        // An unknown property ends the request; the reply keeps what came before.
                        p.Skip(p.GetRemaining());
                        r = Truncated(r);
                        break;
                }
            }
            r.Complete();
            Reply(r);
        }

        static Packet Truncated(Packet r)
        {
            var data = r.data;
            var t = new Packet();
            t.PutData(data.Take(data.Length - 1).ToArray());
            return t;
        }

        void StorageState(Packet r, byte type, byte flags, int start, int count, List<byte[]> records, byte recordSize, double interval)
        {
            int pages = Pages(records).Count;
            r.PutUInt8(type); r.PutUInt8(flags); r.PutUInt8((byte)(3 - type));
            r.PutUInt16((ushort)start); r.PutUInt16((ushort)count);
            r.PutUInt16((ushort)(start + UploadedPages % count)); r.PutUInt16((ushort)pages);
            r.PutUInt8(recordSize); r.PutTimeInterval(interval);
        }

        /// <summary>
        /// A set-property frame is checked whole before any entry takes effect: one entry the
        /// firmware does not know rejects the frame.
        /// </summary>
        void SetProperties(Packet p)
        {
            var changes = new List<Action>();
            while (p.GetRemaining() > 0)
            {
                byte id = p.GetUInt8();
                switch (id)
                {
                    case 2: { var t = p.GetTimeInterval(); changes.Add(() => RtcOffset = t - Epoch.ToDouble(DateTime.Now)); break; }
                    case 3: { var v = p.GetBool(); changes.Add(() => Quiet = v); break; }
                    case 4: { var v = p.GetUInt32(); changes.Add(() => SensingTime = v); break; }
                    case 6: { var v = p.GetUInt8(); changes.Add(() => Communication = v); break; }
                    case 11: { var v = p.GetData(6); changes.Add(() => TouchSettings = v); break; }
                    case 13:
                        {
                            bool low = p.GetBool(); byte rate = p.GetUInt8(), scale = p.GetUInt8();
                            changes.Add(() => { AccelerometerLowPower = low; AccelerometerRate = rate; AccelerometerScale = scale; });
                            break;
                        }
                    case 14: { var v = p.GetUInt8(); changes.Add(() => PluginInactive = v); break; }
                    case 15: { var v = p.GetUInt8(); changes.Add(() => TouchInactive = v); break; }
                    case 20:
                        {
                            float hold = p.GetFloat16(); byte cycles = p.GetUInt8(), level = p.GetUInt8(); float on = p.GetFloat16(), off = p.GetFloat16();
                            changes.Add(() => { HoldDuration = hold; VibrateCycles = cycles; VibrateLevel = level; VibrateOn = on; VibrateOff = off; });
                            break;
                        }
                    case 21: changes.Add(() => DebugLock = true); break;
                    case 24: { var v = p.GetUInt32(); changes.Add(() => Logging = v); break; }
                    default: return;
                }
            }
            foreach (var change in changes) change();
            if ((Communication & Constants.COMMUNICATION_UPLOAD) != 0) _afterStatus.Add(Upload);
        }

        void Commit(Packet p)
        {
            int n = p.GetUInt8();
            for (int i = 0; i < n; ++i)
            {
                var m = new Metadata { type = p.GetUInt8(), version = p.GetUInt32(), revision = p.GetUInt32(), length = p.GetUInt32(), time = p.GetUInt32(), digest = p.GetData(20) };
                if (m.version > 2) { m.flags = p.GetUInt32(); m.iv = p.GetData(16); m.encryptedDigest = p.GetData(20); }
                // Only an image whose digest matches what storage holds is taken.
                uint address = Firmware.Loader.FirmwareInfoFor((Firmware.Type)m.type).eepromAddress;
                var stored = Storage.Skip((int)address).Take((int)m.length).ToArray();
                if (m.type < Metadatas.Length && SHA1.Create().ComputeHash(stored).SequenceEqual(m.digest))
                    Metadatas[m.type] = m;
            }
        }

        #endregion

        #region Upload

        Tuple<ushort, ushort, List<byte[]>> _uploadInFlight; // page, crc, records

        static List<List<byte[]>> Pages(List<byte[]> records)
        {
            var pages = new List<List<byte[]>>();
            foreach (var record in records)
            {
                if (pages.Count == 0 || 16 + pages.Last().Sum(r => r.Length) + record.Length > PageSize) pages.Add(new List<byte[]>());
                pages.Last().Add(record);
            }
            return pages;
        }

        /// <summary>
        /// While uploading is on, sends the oldest page of logged records, sensing first, in
        /// fragments; the next goes once the host has acknowledged it.
        /// </summary>
        void Upload()
        {
            if (!IsConnected || _uploadInFlight != null || (Communication & Constants.COMMUNICATION_UPLOAD) == 0) return;
            byte kind = Constants.PAGE_SENSING;
            var records = Pages(SensingRecords).FirstOrDefault();
            if (records == null) { kind = Constants.PAGE_DIAGNOSTICS; records = Pages(DiagnosticRecords).FirstOrDefault(); }
            if (records == null) return;
            var body = new Packet();
            body.PutUInt8(kind); body.PutUInt8(1); body.PutTimeInterval(Now()); body.PutData(new byte[6]);
            foreach (var record in records) body.PutData(record);
            ushort crc = Crc.Crc16(body.data);
            var page = new Packet();
            page.PutUInt16(crc); page.PutData(body.data);
            var bytes = page.data;
            ushort number = (ushort)((kind == Constants.PAGE_SENSING ? Constants.STORAGE_SENSING_START : Constants.STORAGE_DIAGNOSTICS_START) + UploadedPages);
            _uploadInFlight = Tuple.Create(number, crc, records);
            for (int offset = 0; offset < bytes.Length; offset += 100)
            {
                var fragment = new Packet();
                fragment.Start(Constants.PACKET_UPLOAD);
                fragment.PutUInt16(number); fragment.PutUInt16((ushort)bytes.Length); fragment.PutUInt16((ushort)offset);
                fragment.PutData(bytes.Skip(offset).Take(100).ToArray());
                fragment.Complete();
                Reply(fragment);
            }
            SendToClient();
        }

        void UploadAcknowledge(ushort page, ushort crc)
        {
            var inFlight = _uploadInFlight;
            if (inFlight == null || inFlight.Item1 != page) return;
            _uploadInFlight = null;
            if (inFlight.Item2 == crc)
            {
                foreach (var record in inFlight.Item3) { SensingRecords.Remove(record); DiagnosticRecords.Remove(record); }
                ++UploadedPages;
            }
            _afterStatus.Add(Upload);
        }

        #endregion

        #region Radar

        void Ping(byte[] data)
        {
            var ping = new Packet(data);
            byte sequence = ping.GetUInt8();
            double sent = ping.GetTimeInterval();
            byte flags = (byte)((UsbPower ? 1 : 0) | (Charging ? 2 : 0) | (Pressed ? 4 : 0) | 8 | ((Communication & Constants.COMMUNICATION_ACTIVE) != 0 ? 16 : 0));
            var pong = new Packet();
            pong.PutUInt8(sequence); pong.PutUInt8(flags);
            foreach (var a in Acceleration) pong.PutUInt16((ushort)a);
            pong.PutFloat16(BatteryVoltage); pong.PutFloat16(ChargeCurrent); pong.PutFloat16(SystemCurrent);
            if (Mtu19) { pong.PutUInt32((uint)sent); pong.PutUInt8(0); }
            else pong.PutTimeInterval(sent);
            Notify(_ping, pong.data);
        }

        void Goodbye(byte reason)
        {
            Notify(_ping, new byte[] { 0, 0x80, reason });
        }

        #endregion
    }
}
