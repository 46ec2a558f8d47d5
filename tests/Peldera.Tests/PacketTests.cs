/*
 * Checks how Packet builds frames and how Device decodes incoming ones. Going by the first test, a
 * frame is the bytes 'Z' and 'O', a 16-bit type, a 16-bit payload length, the payload, then a
 * CRC-16 over all of those, each number big-endian. The device tests push raw bytes through
 * BulkTransferSuccess and read what was decoded from an Observer registered on the device.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.BgLib;
using Peldera.Bluetooth;
using Peldera.Session;
using Xunit;

namespace Peldera.Tests {
    public class PacketTests {
        /// <summary>
        /// Records every echo value in arrival order but keeps only the latest battery state, which
        /// stays null until a battery frame is decoded.
        /// </summary>
        class Observer : DeviceClientObservable {
            public List<uint> echoes = new List<uint>();
            public BatteryState battery;
            public override void DeviceEcho(IDevice device, uint value) { echoes.Add(value); }
            public override void DeviceBatteryState(IDevice device, BatteryState batteryState) { battery = batteryState; }
        }

        static Device NewDevice(Observer observer) {
            var peripheral = new Peripheral { _identifier = "06:05:04:03:02:01", _address = new Address { data = new byte[] { 1, 2, 3, 4, 5, 6 } } };
            var device = new Device(new Monitor(), peripheral);
            device.observable.AddObserver(observer);
            return device;
        }

        /// <summary>
        /// Builds a type 1 frame whose first payload byte, 30, makes the device pass the 32-bit
        /// value after it to DeviceEcho.
        /// </summary>
        static byte[] EchoReply(uint value) {
            var packet = new Packet();
            packet.Start(1);
            packet.PutUInt8(30);
            packet.PutUInt32(value);
            packet.Complete();
            return packet.data;
        }

        [Fact]
        public void FrameIsBigEndianWithCrcOverHeaderAndPayload() {
            var packet = new Packet();
            packet.Start(0x8000);
            packet.PutUInt16(0x1234);
            packet.Complete();

            byte[] frame = packet.data;
            Assert.Equal(new byte[] { (byte)'Z', (byte)'O', 0x80, 0x00, 0x00, 0x02, 0x12, 0x34 }, frame.Take(8));
            ushort crc = Crc.Crc16(frame.Take(8));
            Assert.Equal(new byte[] { (byte)(crc >> 8), (byte)crc }, frame.Skip(8));
        }

        [Fact]
        public void DeviceDecodesRepliesSplitAcrossTransfers() {
            var observer = new Observer();
            Device device = NewDevice(observer);
            var packet = new Packet();
            packet.Start(1);
            packet.PutUInt8(7);
            // 3.75, -0.125 and 0.5 are exact in half precision, so the exact equality checks below
            // hold after the 16-bit round trip.
            packet.PutFloat16(3.75f);
            packet.PutBool(true);
            packet.PutBool(false);
            packet.PutFloat16(-0.125f);
            packet.PutFloat16(0.5f);
            packet.PutFloat64(0.8);
            packet.Complete();
            byte[] data = packet.data.Concat(EchoReply(0x12345603)).ToArray();

            // The first 10 bytes are the 6-byte header plus only 4 of the battery frame's 17
            // payload bytes, so nothing may be reported yet. The second transfer completes that
            // frame and also carries the whole echo frame.
            device.BulkTransferSuccess(data.Take(10).ToArray());
            Assert.Null(observer.battery);
            device.BulkTransferSuccess(data.Skip(10).ToArray());

            Assert.Equal(3.75, observer.battery.batteryVoltage);
            Assert.True(observer.battery.hasUSBPower);
            Assert.Equal(-0.125, observer.battery.chargeCurrent);
            Assert.Equal(0.8, observer.battery.batteryCharge);
            Assert.Equal(new uint[] { 0x12345603 }, observer.echoes);
        }

        [Fact]
        public void DeviceDropsFrameWithBadCrcAndKeepsTheNext() {
            var observer = new Observer();
            Device device = NewDevice(observer);
            byte[] bad = EchoReply(1);
            // Byte 8 lies inside the echo value, so the frame's CRC no longer matches. The device
            // must drop that frame and still decode the one right after it.
            bad[8] ^= 0xff;

            device.BulkTransferSuccess(bad.Concat(EchoReply(2)).ToArray());

            Assert.Equal(new uint[] { 2 }, observer.echoes);
        }
    }
}
