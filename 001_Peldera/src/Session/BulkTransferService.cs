/*
 * Moves byte payloads in both directions over a set of Bluetooth characteristics. Outgoing
 * payloads go as a 12-byte control record followed by fixed-size data chunks, and a control
 * notification reports the result. Incoming payloads start with a control notification, arrive as
 * data notifications and are answered with a control record carrying a CRC verdict. Configure must
 * run before DeviceOpening, which sizes the chunks, and before any Execute or Update; Unconfigure
 * resets all state. All writes pass through one FIFO queue that keeps at most one write in flight,
 * and each direction has a 10-second one-shot timeout that reports errors to the IClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Bluetooth;
using System.Timers;

namespace Peldera.Session
{
    internal class BulkTransferService: IService, IDisposable
    {
        public const string LoggingCategory = "ZOBulkTransfer";

        private Profile _profile;

        private IClient _client;

        private double _timeout;

        private int _maxLength;

        /// <summary>
        /// Holds the two service UUIDs built from custom ids 0x0002 and 0x0012, returned by the
        /// uuids property.
        /// </summary>
        private HashSet<Uuid> _uuids;

        private Device _device;

        private bool _configured;

        private ICharacteristic _serverControlCharacteristic;

        private ICharacteristic _serverDataCharacteristic;

        private ICharacteristic _clientControlCharacteristic;

        private ICharacteristic _clientDataCharacteristic;

        /// <summary>
        /// Pending writes in FIFO order; SendNextWrite takes them from the front one at a time.
        /// </summary>
        private List<Write> _writeQueue;

        /// <summary>
        /// The write currently in flight, or null when the next queued write may be sent.
        /// </summary>
        private Write _write;

        /// <summary>
        /// State of the incoming transfer: the start record received from the peer. Its command
        /// selects whether data notifications are accepted.
        /// </summary>
        private Control _clientControl;

        private List<byte> _clientData;

        private System.Timers.Timer _clientTimer;

        /// <summary>
        /// State of the outgoing command. A non-zero command marks a transfer as in progress.
        /// </summary>
        private Control _serverControl;

        private System.Timers.Timer _serverTimer;

        /// <summary>
        /// Bytes per outgoing data chunk: 20 or 19 depending on which data characteristic was
        /// found, then capped by the mtu in DeviceOpening.
        /// </summary>
        private int _chunkLength;

        public bool configured
        {
            get
            {
                return _configured;
            }
        }

        public Device device
        {
            get
            {
                return _device;
            }
        }

        public HashSet<Uuid> uuids
        {
            get
            {
                return _uuids;
            }
        }

        public IClient client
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

        public int maxLength
        {
            get
            {
                return _maxLength;
            }
        }

public void Dispose() {
Dispose(true);
GC.SuppressFinalize(this);}
/// <summary>
/// Each timer is disposed only once, because the disposed flag makes repeated calls return early.
/// </summary>
internal bool disposed;protected virtual void Dispose(bool disposing) {
if (this.disposed) {
return;
}

if (disposing) {
// Dispose of managed objects
if (this._serverTimer != null) {this._serverTimer.Dispose();
}
if (this._clientTimer != null) {this._clientTimer.Dispose();
}
}

this.disposed = true;
}
        internal BulkTransferService(Device device)
        {
            _device = device;
            _profile = device._profile;
            _uuids = new HashSet<Uuid> { _profile.CustomUuid(0x0002), _profile.CustomUuid(0x0012) };
            _timeout = 10.0;
            _clientControl = new Control();
            _serverControl = new Control();
            _writeQueue = new List<Write>();
        }

        /// <summary>
        /// Scans every characteristic of every service and keeps the ones whose UUID matches. When
        /// both the plain and the Mtu data variant exist, the one visited last wins, along with its
        /// chunk length.
        /// </summary>
        public void Configure()
        {
            // note: not all characteristics may be present
            Logging.Log(LoggingCategory, Logging.Level.Debug, "configure");
            IPeripheral peripheral = _device.peripheral;
            Uuid serverControlUuid = _profile.CustomUuid((uint)Profile.Characteristic.HostControl);
            Uuid serverDataUuid = _profile.CustomUuid((uint)Profile.Characteristic.HostData);
            Uuid serverDataMtuUuid = _profile.CustomUuid((uint)Profile.Characteristic.HostDataMtu);
            Uuid clientControlUuid = _profile.CustomUuid((uint)Profile.Characteristic.PelderaControl);
            Uuid clientDataUuid = _profile.CustomUuid((uint)Profile.Characteristic.PelderaData);
            Uuid clientDataMtuUuid = _profile.CustomUuid((uint)Profile.Characteristic.PelderaDataMtu);
            foreach (Bluetooth.IService service in peripheral.services)
            {
                foreach (ICharacteristic characteristic in service.characteristics)
                {
                    if (characteristic.uuid.Equals(serverControlUuid))
                    {
                        _serverControlCharacteristic = characteristic;
                    }
                    if (characteristic.uuid.Equals(serverDataUuid))
                    {
                        _serverDataCharacteristic = characteristic;
                        _chunkLength = 20;
                    }
                    if(characteristic.uuid.Equals(serverDataMtuUuid))
                    {
                        _serverDataCharacteristic = characteristic;
                        _chunkLength = 19;
                    }
                    if (characteristic.uuid.Equals(clientControlUuid))
                    {
                        _clientControlCharacteristic = characteristic;
                    }
                    if (characteristic.uuid.Equals(clientDataUuid))
                    {
                        _clientDataCharacteristic = characteristic;
                    }
                    if (characteristic.uuid.Equals(clientDataMtuUuid))
                    {
                        _clientDataCharacteristic = characteristic;
                    }
                }
            }
            // Only the outgoing control characteristic is required; the others may stay null.
            if(_serverControlCharacteristic == null)
            {
                throw new Exception("bulk transfer service not found");
            }
            _device.RegisterServiceCharacteristic(this, new ICharacteristic[] { _serverDataCharacteristic });
            // Subscribes to the three characteristics whose notifications
            // DidUpdateValueForCharacteristic routes.
            _device.Notify(this, new ICharacteristic[] { _serverControlCharacteristic, _clientControlCharacteristic, _clientDataCharacteristic });
            _configured = true;
        }

        public void DeviceOpening()
        {
            if(_device._pelderaService.optionsCharacteristic != null)
            {
                // The mtu never widens the 19-byte chunks of the Mtu characteristics.
                _chunkLength = Math.Min(_chunkLength, _device._pelderaService.mtu);
            }
            // The largest payload size offered to callers is the chunk count constant times the
            // final chunk length. With 20-byte chunks and a constant of N, that gives 20·N.
            _maxLength = Constants.BULK_TRANSFER_MAX_CHUNKS * _chunkLength;
        }

        public void DeviceOpened()
        { }

        /// <summary>
        /// Returns the service to its pre-Configure state. Timers are disabled before disposal so a
        /// pending timeout does not report an error after this call.
        /// </summary>
        public void Unconfigure()
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, "unconfigure");
            _serverControlCharacteristic = null;
            _serverDataCharacteristic = null;
            _clientControlCharacteristic = null;
            _clientDataCharacteristic = null;
            if (_serverTimer != null)
            {
                _serverTimer.Enabled = false;
                _serverTimer.Dispose();
                _serverTimer = null;
            }
            if (_clientTimer != null)
            {
                _clientTimer.Enabled = false;
                _clientTimer.Dispose();
                _clientTimer = null;
            }
            _serverControl.Clear();
            _clientControl.Clear();
            _writeQueue.Clear();
            _write = null;
            _configured = false;
        }

        /// <summary>
        /// Queues the write and tries to send at once. If another write is in flight, it waits
        /// until DidWriteValueForCharacteristic releases it.
        /// </summary>
        private void WriteValueForCharacteristic(byte[] data, ICharacteristic characteristic, WriteType writeType)
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, String.Format("writeCharacteristic:{0} data:{1} writeType:{2}", characteristic, ByteFormatter.Format(data), writeType));
            Write write = new Write();
            write.characteristic = characteristic;
            write.data = data;
            write.writeType = writeType;
            _writeQueue.Add(write);
            SendNextWrite();
        }

        private void SendNextWrite()
        {
            // Returns early while a write is outstanding or nothing is queued, so at most one
            // write is handed to the peripheral at a time.
            if(_write != null || _writeQueue.Count() <= 0)
            {
                return;
            }
            _write = _writeQueue.First();
            _writeQueue.RemoveAt(0);
            Logging.Log(LoggingCategory, Logging.Level.Verbose, String.Format("write with response, queue count = {0}", _writeQueue.Count()));
            try
            {
                // A thrown exception is only logged. _write stays set, so the queue waits for a
                // completion callback.
                _device.peripheral.WriteValueForCharacteristic(_write.data, _write.characteristic, _write.writeType);
            }
            catch (Exception e)
            {
                Logging.LogException(LoggingCategory, e);
            }
        }

        public void DidWriteValueForCharacteristic(ICharacteristic characteristic, Error error)
        {
            // Any write error drops the outgoing command, the queued writes and the in-flight
            // marker, so a new Execute or Update can start.
            if(error != null)
            {
                Logging.Log(LoggingCategory, Logging.Level.Warning, String.Format("bulk transfer write error {0}", error));
                _serverControl.Clear();
                _writeQueue.Clear();
                _write = null;
                _client.BulkTransferError(NewError(String.Format("writeValue:forCharacteristic:type: error: {0}", error)));
                return;
            }
            // A completion counts only when it is for the characteristic of the in-flight write.
            // Then the next queued write is released.
            if(_write != null && _write.characteristic == characteristic)
            {
                Logging.Log(LoggingCategory, Logging.Level.Verbose, String.Format("write complete, queue count = {0}", _writeQueue.Count()));
                _write = null;
                SendNextWrite();
            }
        }

        /// <summary>
        /// Serializes a control record little-endian as command, action, result and identifier (one
        /// byte each), length and crc (two bytes each) and address (four bytes), giving 12 bytes.
        /// </summary>
        private void WriteControl(Control control, ICharacteristic characteristic)
        {
            Logging.Log(LoggingCategory, Logging.Level.Verbose, String.Format("write control result={0}", control.result));
            Packet packet = new Packet();
            packet.byteOrder = Packet.ByteOrder.LittleEndian;
            packet.PutUInt8(control.command);
            packet.PutUInt8(control.action);
            packet.PutUInt8(control.result);
            packet.PutUInt8(control.identifier);
            packet.PutUInt16(control.length);
            packet.PutUInt16(control.crc);
            packet.PutUInt32(control.address);
            WriteValueForCharacteristic(packet.data, characteristic, WriteType.WithoutResponse);
        }

        /// <summary>
        /// Parses the same 12-byte little-endian layout that WriteControl produces.
        /// </summary>
        private Control GetControl(byte[] data)
        {
            Packet packet = new Packet(data);
            packet.byteOrder = Packet.ByteOrder.LittleEndian;
            Control control = new Control();
            control.command = packet.GetUInt8();
            control.action = packet.GetUInt8();
            control.result = packet.GetUInt8();
            control.identifier = packet.GetUInt8();
            control.length = packet.GetUInt16();
            control.crc = packet.GetUInt16();
            control.address = packet.GetUInt32();
            return control;
        }

        private Error NewError(String description)
        {
            // The description is carried under the "localizedDescription" key, with error code 1
            // in the logging category's domain.
            var userInfo = new Dictionary<string, string> { { "localizedDescription", description } };
            return new Error(BulkTransferService.LoggingCategory, 1, userInfo);
        }

        public Boolean IsActive()
        {
            return _serverControl.command == (byte)Command.None ? false : true;
        }

        private void CheckIfCommandInProgress()
        {
            if(IsActive())
            {
                throw new Exception("command already in progress");
            }
        }

        /// <summary>
        /// The timer is created once with a 10000 ms interval. Disabling and then re-enabling it
        /// with AutoReset off restarts a single countdown rather than a repeating one.
        /// </summary>
        private void StartServerTimer()
        {
            if(_serverTimer == null)
            {
                _serverTimer = new System.Timers.Timer();
                _serverTimer.Interval = _timeout * 1000.0;  // ms
                _serverTimer.Elapsed += new ElapsedEventHandler(ServerTimeout);
            }
            _serverTimer.Enabled = false;
            _serverTimer.AutoReset = false;
            _serverTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a System.Timers thread-pool thread when no status arrives in time. It clears the
        /// outgoing state so IsActive turns false before the client is told.
        /// </summary>
        private void ServerTimeout(object source, ElapsedEventArgs e)
        {
            Logging.Log(LoggingCategory, Logging.Level.Warning, "server timeout");
            _serverControl.Clear();
            _writeQueue.Clear();
            _write = null;
            _client.BulkTransferError(NewError("server command timed out"));
        }

        /// <summary>
        /// Sends the control record first and then queues the data chunks behind it. The shared
        /// queue keeps the peer seeing them in that order.
        /// </summary>
        private void SendToServer(Action action, UInt32 address, byte[] data)
        {
            CheckIfCommandInProgress();
            StartServerTimer();
            _serverControl.command = (byte) Command.ExecuteOnServer;
            _serverControl.action = (byte) action;
            _serverControl.result = (byte) Result.None;
            // The byte wraps from 255 to 0. The status reply must echo this value, or
            // ExecuteOnServerStatus reports a mismatch.
            _serverControl.identifier++;
            _serverControl.address = address;
            // Length and CRC describe the unpadded data. The cast keeps only the low 16 bits of
            // the count.
            _serverControl.length = (UInt16) data.Count();
            _serverControl.crc = Crc.Crc16(data);
            WriteControl(_serverControl, _serverControlCharacteristic);
            int count = data.Count();
            List<byte> padded = new List<byte>(data);
            // Pads up to a multiple of the chunk length. For 45 bytes with 20-byte chunks, 45 % 20
            // = 5, so 15 zero bytes are added, giving 60 bytes. An exact multiple gets one whole
            // extra chunk of zeros, which the loop never sends.
            int padCount = _chunkLength - (count % _chunkLength);
            for(int i = 0; i < padCount; ++i)
            {
                padded.Add((byte)0x00);
            }
            int offset = 0;
            int endOffset = 0;
            // Sends ceil(count / chunk) chunks. For 45 bytes, endOffset goes 0, 20, 40 and stops
            // at 60, giving 3 chunks. Empty data sends only the control record.
            while(endOffset < count)
            {
                byte[] chunk = padded.GetRange(offset, _chunkLength).ToArray();
                WriteValueForCharacteristic(chunk, _serverDataCharacteristic, WriteType.WithResponse);
                offset += _chunkLength;
                endOffset += _chunkLength;
            }
        }

        /// <summary>
        /// Throws if another outgoing command is still active. The result arrives later through the
        /// IClient callbacks.
        /// </summary>
        public void Execute(byte[] data)
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, String.Format("execute data length {0}", data.Count()));
            SendToServer(Action.Evaluate, 0, data);
        }

        public void Update(UInt32 address, byte[] data)
        {
            Logging.Log(LoggingCategory, Logging.Level.Debug, String.Format("update data length {0}", data.Count()));
            SendToServer(Action.Update, address, data);
        }

        private void ExecuteOnServerStatus(Control control)
        {
            // The action and identifier are captured first, because Clear below zeroes them.
            Boolean isUpdate = _serverControl.action == (byte) Action.Update;
            byte identifier = _serverControl.identifier;
            // Stops the pending timeout, and clearing the control ends the command before the
            // client callbacks run.
            _serverTimer.Enabled = false;
            _serverTimer = null;
            _serverControl.Clear();
            Error error = null;
            if(control.identifier != identifier)
            {
                error = NewError("bulk transfer identifier mismatch");
            } else if(control.result != (byte) Result.Success)
            {
                error = NewError("bulk transfer failed");
            }
            if(error == null)
            {
                Logging.Log(LoggingCategory, Logging.Level.Debug, "executeOnServerStatus success");
                _client.BulkTransferSuccess(null);
            } else
            {
                Logging.Log(LoggingCategory, Logging.Level.Debug, String.Format("executeOnServerStatus error: {0}", error));
                _client.BulkTransferError(error);
            }
            // Update commands also get BulkTransferUpdateComplete after the success or error
            // callback, whatever the outcome.
            if(isUpdate)
            {
                Logging.Log(LoggingCategory, Logging.Level.Debug, "executeOnServerStatus bulk transfer update complete");
                _client.BulkTransferUpdateComplete();
            }
        }

        private void StartClientTimer()
        {
            if(_clientTimer == null)
            {
                _clientTimer = new System.Timers.Timer();
                _clientTimer.Interval = _timeout * 1000.0;  // ms
                _clientTimer.Elapsed += new ElapsedEventHandler(ClientTimeout);
            }
            _clientTimer.Enabled = false;
            _clientTimer.AutoReset = false;
            _clientTimer.Enabled = true;
        }

        /// <summary>
        /// Clearing the control sets its command to None, so ClientDataRx ignores any late data
        /// chunks.
        /// </summary>
        private void ClientTimeout(object source, ElapsedEventArgs e)
        {
            _clientControl.Clear();
            _client.BulkTransferError(NewError("client command timed out"));
        }

        private void ExecuteOnClientStart(Control control)
        {
            Logging.Log(LoggingCategory, Logging.Level.Verbose, "got start");
            // Replaces the incoming control with the received record. Its ExecuteOnClient command
            // is what lets ClientDataRx accept the following chunks.
            _clientControl = control;
            _clientData = new List<byte>();
            _clientData.Capacity = _clientControl.length + _chunkLength;  // extra room to store received data in case of overflow
            StartClientTimer();
        }

        /// <summary>
        /// Collects chunks until at least the announced length is present. It then trims any
        /// padding, checks the CRC and echoes the start record back with the result set.
        /// </summary>
        private void ExecuteOnClientData(byte[] chunk)
        {
            _clientData.AddRange(chunk);
            Logging.Log(LoggingCategory, Logging.Level.Verbose, String.Format("got client chunk {0}", ByteFormatter.Format(chunk)));
            if(_clientData.Count() < _clientControl.length)
            {
                return;
            }
            _clientTimer.Enabled = false;
            // For a 45-byte transfer in 20-byte chunks, 60 bytes arrive and the last 15 are
            // removed.
            _clientData.RemoveRange(_clientControl.length, _clientData.Count() - _clientControl.length);  // strip off extra received data, if any
            byte[] data = _clientData.ToArray();
            _clientData = null;
            // This is the same object as _clientControl, so setting its result also changes the
            // stored control.
            Control clientControl = _clientControl;
            UInt16 crc = Crc.Crc16(data);
            if(crc != _clientControl.crc)
            {
                // On a CRC mismatch, the peer is told Error but the client gets no callback.
                clientControl.result = (byte) Result.Error;
                WriteControl(clientControl, _clientControlCharacteristic);
                Logging.Log(LoggingCategory, Logging.Level.Debug, "client bulk transfer failure");
                return;
            }
            clientControl.result = (byte) Result.Success;
            WriteControl(clientControl, _clientControlCharacteristic);
            Logging.Log(LoggingCategory, Logging.Level.Debug, String.Format("client bulk transfer success {0}", ByteFormatter.Format(data)));
            _client.BulkTransferSuccess(data);
        }

        /// <summary>
        /// Only ExecuteOnServer records are acted on; other commands are ignored.
        /// </summary>
        private void ServerControlRx(Control control)
        {
            switch(control.command)
            {
                case (byte) Command.ExecuteOnServer:
                    ExecuteOnServerStatus(control);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only ExecuteOnClient records start an incoming transfer; other commands are ignored.
        /// </summary>
        private void ClientControlRx(Control control)
        {
            switch (control.command)
            {
                case (byte) Command.ExecuteOnClient:
                    ExecuteOnClientStart(control);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Data is dispatched according to the stored control's command, not according to anything
        /// in the chunk itself.
        /// </summary>
        private void ClientDataRx(byte[] data)
        {
            switch (_clientControl.command)
            {
                case (byte) Command.ExecuteOnClient:
                    ExecuteOnClientData(data);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Mirrors the 12-byte control record. Clear returns every field to zero, which for command
        /// means Command.None.
        /// </summary>
        private class Control
        {
            internal byte command;
            internal byte action;
            internal byte result;
            internal byte identifier;
            internal UInt16 length;
            internal UInt16 crc;
            internal UInt32 address;

            public void Clear()
            {
                command = (byte) 0;
                action = (byte) 0;
                result = (byte) 0;
                identifier = (byte) 0;
                length = (byte) 0;
                crc = 0;
                address = 0;
            }
        }

        internal class Write
        {
            internal ICharacteristic characteristic;
            internal byte[] data;
            internal WriteType writeType;
        }

        private enum Command
        {
            None = 0x00,
            ExecuteOnClient = 0x01,
            ExecuteOnServer = 0x02
        }

        private enum Action
        {
            Evaluate = 0x00,
            Update = 0x01
        }

        private enum Result
        {
            None = 0x00,
            Success = 0x01,
            Error = 0x02
        }

        /// <summary>
        /// Routes notifications by comparing UUIDs in a fixed order: outgoing control, then
        /// incoming control, then incoming data. The error argument is not examined.
        /// </summary>
        public void DidUpdateValueForCharacteristic(ICharacteristic characteristic, byte[] value, Error error)
        {
            if(characteristic.uuid.Equals(_serverControlCharacteristic.uuid))
            {
                ServerControlRx(GetControl(value));
                return;
            }
            if(characteristic.uuid.Equals(_clientControlCharacteristic.uuid))
            {
                ClientControlRx(GetControl(value));
                return;
            }
            if(characteristic.uuid.Equals(_clientDataCharacteristic.uuid))
            {
                ClientDataRx(value);
                return;
            }
        }

        /// <summary>
        /// Receives the outcome of transfers. BulkTransferSuccess gets null for outgoing commands
        /// and the received bytes for incoming ones.
        /// </summary>
        public interface IClient
        {
            void BulkTransferUpdateComplete();

            void BulkTransferError(Error error);

            void BulkTransferSuccess(byte[] data);
        }
    }
}
