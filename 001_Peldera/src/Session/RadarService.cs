/*
 * Runs a periodic ping/pong exchange with a connected device over one Bluetooth characteristic.
 * Configure finds that characteristic, sets the packet length by its revision and subscribes to
 * its notifications; DeviceOpening may shrink that length to the device's mtu; DeviceOpened starts
 * a five-second timer. Each tick sends a padded ping carrying a sequence number and the current
 * time, and records it in _pings. Each notification is decoded into a Pong, with flag bits,
 * acceleration, power readings and round-trip time, and stored on the device, unless it is a
 * goodbye. Configure must run first, because ticks do nothing while _configured is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Timers;
using Timer = System.Timers.Timer;

using Peldera.Bluetooth;

namespace Peldera.Session
{
    internal class RadarService : IService, IDisposable
    {
        /// <summary>
        /// Bit masks tested against the flags byte of a pong; for example, flags 0x06 means
        /// charging and button pressed.
        /// </summary>
        const byte USB_POWER = 1;
        const byte CHARGING = 2;
        const byte BUTTON_PRESSED = 4;
        const byte WEAR_SENSED = 8;
        const byte ACTIVE = 16;
        const byte GOODBYE = 128;

        public static string LoggingCategory = "ZORadar";

        public HashSet<Uuid> uuids
        {
            get
            {
                return _uuids;
            }
        }
        public Device device
        {
            get
            {
                return _device;
            }
        }
        public bool configured 
        {
            get
            {
                return _configured;
            }
        }

        internal bool disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a call from Dispose disposes the timer; later calls return early because disposed
        /// is already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                }
            }
            disposed = true;
        }

        HashSet<Uuid> _uuids;

        bool _configured = false;
		Device _device;
        Profile _profile;
        /// <summary>
        /// Exact packet length: 20 for the revision-0 ping characteristic and 19 for revision 2,
        /// possibly lowered by DeviceOpening. Outgoing pings are padded to it, and non-goodbye
        /// pongs must match it.
        /// </summary>
        int _chunkLength;

        ICharacteristic _pingCharacteristic;

        Timer _timer;
        /// <summary>
        /// A byte, so it wraps from 255 back to 0 and ping slots in _pings are reused.
        /// </summary>
        byte _sequenceNumber;
        internal class Ping
        {
            internal byte sequenceNumber;
            internal double time;
        }
        Dictionary<byte, Ping> _pings;

		public RadarService(Device device)
		{
			_device = device;
            _profile = _device._profile;

            // The set reported through uuids.
            _uuids = new HashSet<Uuid> { _profile.CustomUuid(3), _profile.CustomUuid(19) };

            _pings = new Dictionary<byte, Ping> { };
		}

        public void Configure()
		{
            Logging.Log(LoggingCategory, Logging.Level.Debug, "configure");

            IPeripheral peripheral = _device.peripheral;

            Uuid pingRev0Uuid = _profile.CustomUuid(0x301);
            Uuid pingRev2Uuid = _profile.CustomUuid(0x311);
            
            // Scans every characteristic of every service. If both revisions are present, the one
            // met last decides the characteristic and length.
            foreach (Peldera.Bluetooth.IService service in peripheral.services)
			{
				foreach (ICharacteristic characteristic in service.characteristics)
				{
                    if (characteristic.uuid.Equals(pingRev0Uuid))
					{
                        _pingCharacteristic = characteristic;
                        _chunkLength = 20;
                    }
                    if (characteristic.uuid.Equals(pingRev2Uuid))
                    {
                        _pingCharacteristic = characteristic;
                        _chunkLength = 19;
                    }
                }
			}

            if (_pingCharacteristic == null)
            {
                throw new Exception("radar service not found");
            }

            // Subscribes to notifications, so pongs arrive through
            // DidUpdateValueForCharacteristic.
            _device.Notify(this, new Peldera.Bluetooth.ICharacteristic[] { _pingCharacteristic } );

            _configured = true;
		}

        public void DeviceOpening()
        {
            if (_device._pelderaService.optionsCharacteristic != null)
            {
                // already read capabilities; the mtu never widens the 19-byte ping
                _chunkLength = Math.Min(_chunkLength, _device._pelderaService.mtu);
            }
        }

        public void DeviceOpened()
		{
            Start();
		}

		public void Unconfigure()
		{
            Logging.Log(LoggingCategory, Logging.Level.Debug, "unconfigure");

            // Clearing _configured makes any timer tick still in flight return without writing.
            _pingCharacteristic = null;
			Stop();
			_configured = false;
		}


		public void Start()
		{
			if (_timer == null)
            {
                // Five-second interval, restarting after each tick because AutoReset is set below.
                _timer =  new Timer(5.0 * 1000.0);
                _timer.Elapsed += new ElapsedEventHandler(Timeout);
            }
            _timer.AutoReset = true;
			_timer.Enabled = true;
		}

		public void Stop()
		{
            if (_timer != null)
            {
                _timer.Enabled = false;
                // The timer is disposed and nulled, so the next Start builds a fresh one.
                _timer.Dispose();
                _timer = null;
            }
		}

        uint Now()
        {
            return Epoch.ToUInt32(DateTime.Now);
        }

        void Timeout(object source, ElapsedEventArgs elapsedEventArgs)
        {
            if (!_configured)
                return;
        
            uint time = Now();

            // Incremented before use, so the first ping after construction carries 1.
            _sequenceNumber++;

            Packet packet = new Packet();

            packet.PutUInt8(_sequenceNumber);
            packet.PutTimeInterval(time);
            // Pads with zero bytes until the packet reaches _chunkLength.
            while (packet.data.Count() < _chunkLength)
                packet.PutUInt8(0);

            byte[] bytes = packet.data;

            Ping ping = new Ping();
            ping.sequenceNumber = _sequenceNumber;
            ping.time = time;
            // The ping is recorded before the write. A write that throws is only logged, so the
            // entry stays.
            _pings[_sequenceNumber] = ping;
            try
            {
                _device.peripheral.WriteValueForCharacteristic(bytes, _pingCharacteristic, WriteType.WithoutResponse);
            }
            catch (Exception exception)
            {
                Logging.LogException(LoggingCategory, exception);
            }
            Logging.Debug(LoggingCategory, String.Format("sent ping {0}", _sequenceNumber));

		}

        public void DidWriteValueForCharacteristic(ICharacteristic characteristic, Error error)
        {
            if (error != null)
            {
                Logging.Debug(LoggingCategory, String.Format("radar write error {0}", error));
            }
            else
            {
                Logging.Debug(LoggingCategory, String.Format("radar write success"));
            }
        }

        public class Pong
        {
            public double roundTripTime;
            public double receivedSignalStrength;
            public int lostCount;

            public double accelerationX;
            public double accelerationY;
            public double accelerationZ;

            public double batteryVoltage;
            public double chargeCurrent;
            public double systemCurrent;

            public bool isUSBPowered;
            public bool isCharging;
            public bool isButtonPressed;
            public bool isWearSensed;
            public bool isPluginActive;
        }

        /// <summary>
        /// Scales raw accelerometer counts at 2048 per g: 2048 gives 1.0, and -4096 gives -2.0.
        /// </summary>
        double gFromRaw(short raw)
        {
            return raw / 2048.0;
        }

        public void DidUpdateValueForCharacteristic(ICharacteristic characteristic, byte[] data, Error error)
        {
            double time = Now();

            // Three bytes is the size of a goodbye (sequence, flags, reason). It is checked before
            // the full-length test, so a short goodbye is still handled.
            if (data.Length < 3)
            {
                Logging.Debug(LoggingCategory, "invalid radar ping characteristic update");
                return;
            }

            Packet packet = new Packet(data);

            byte sequenceNumber = packet.GetUInt8();
            byte flags = packet.GetUInt8();

            if ((flags & GOODBYE) != 0)
            {
                byte reason = packet.GetUInt8();
                _device.goodbye(reason);
                return;
            }

            if (data.Length != _chunkLength)
            {
                Logging.Debug(LoggingCategory, "invalid radar ping characteristic update");
                return;
            }

            // The unsigned 16-bit reads are cast to short so readings come out signed.
            short accelerationX = (short)packet.GetUInt16();
            short accelerationY = (short)packet.GetUInt16();
            short accelerationZ = (short)packet.GetUInt16();

            float batteryVoltage = packet.GetFloat16();
            float chargeCurrent = packet.GetFloat16();
            float systemCurrent = packet.GetFloat16();

            double sendTime;

            // Revision-2 layout: sequence 1, flags 1, acceleration 6 and three float16 values 6
            // make 14 bytes, leaving a 4-byte time and a 1-byte extra.
            if (_chunkLength == 19)
            {
                uint sendTime32 = packet.GetUInt32();
                uint sendTime8 = packet.GetUInt8();

                // The extra byte counts steps of 4; for example, 1000 and 3 give a send time of
                // 1012.
                sendTime = sendTime32 + ((double)sendTime8) * 4.0;
            }
            else {
                sendTime = packet.GetTimeInterval();
            }

            // Latency here uses the device's own send time, while roundTripTime below uses the
            // local time of the recorded ping.
            Logging.Debug(LoggingCategory, String.Format("got pong number={0} latency={1}", sequenceNumber, time - sendTime));

            // Looks up the ping with the same sequence number to get its local send time.
            var ping = _pings[sequenceNumber];

            Pong pong = new Pong();
            pong.roundTripTime = time - ping.time;
            pong.receivedSignalStrength = _device.rssi;
            // Byte operands are promoted to int, so this is the number of pings sent after the one
            // being answered; for example, 7 minus 5 gives 2.
            pong.lostCount = this._sequenceNumber - sequenceNumber;
            
            pong.accelerationX = gFromRaw(accelerationX);
            pong.accelerationY = gFromRaw(accelerationY);
            pong.accelerationZ = gFromRaw(accelerationZ);

            pong.batteryVoltage = batteryVoltage;
            pong.chargeCurrent = chargeCurrent;
            pong.systemCurrent = systemCurrent;

            pong.isUSBPowered = (flags & USB_POWER) != 0;
            pong.isCharging = (flags & CHARGING) != 0;
            pong.isButtonPressed = (flags & BUTTON_PRESSED) != 0;
            pong.isWearSensed = (flags & WEAR_SENSED) != 0;
            pong.isPluginActive = (flags & ACTIVE) != 0;

            // The latest pong replaces the one stored on the device.
            _device._pong = pong;
        }
	}
}
