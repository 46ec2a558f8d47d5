/*
 * Drives the Bluetooth Manager over a fake serial port. Open swaps Serial.OpenPort so that
 * DongleFound gets a PortStream. The test then checks the commands the manager wrote, feeds it
 * dongle bytes, and pumps the test thread's dispatcher until the manager has acted on them. Ending
 * the stream is what turns the manager off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Peldera.Bluetooth;
using Peldera.Session;
using Xunit;

namespace Peldera.Tests {
    /// <summary>
    /// The dongle's port through Serial.OpenPort: bytes both ways, and the port failing.
    /// </summary>
    [Collection("Serial.OpenPort")]
    public class SerialTests {
        /// <summary>
        /// Each Read blocks until Feed queues a chunk and then hands back exactly that chunk, so
        /// the test decides how bytes split across reads. After End the drained queue makes Read
        /// return 0, the end of the stream.
        /// </summary>
        class PortStream : Stream {
            BlockingCollection<byte[]> _incoming = new BlockingCollection<byte[]>();
            public List<byte> written = new List<byte>();
            public void Feed(byte[] bytes) { _incoming.Add(bytes); }
            public void End() { _incoming.CompleteAdding(); }
            public override int Read(byte[] buffer, int offset, int count) {
                byte[] bytes;
                if (!_incoming.TryTake(out bytes, Timeout.Infinite)) return 0;
                Array.Copy(bytes, 0, buffer, offset, bytes.Length);
                return bytes.Length;
            }
            public override void Write(byte[] buffer, int offset, int count) { written.AddRange(buffer.Skip(offset).Take(count)); }
            public override void Flush() { }
            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Runs queued dispatcher work on this thread until the condition holds or five seconds
        /// pass. The Background item ends each frame once higher-priority work is done. It never
        /// fails on its own; the assertions after it do.
        /// </summary>
        static void PumpUntil(Func<bool> done) {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!done() && DateTime.Now < deadline) {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(10);
            }
        }

        static Manager Open(Func<string, Stream> openPort) {
            var monitor = new Session.Monitor();
            var manager = (Manager)monitor.manager;
            // Serial.OpenPort is static and shared, so it is restored in finally. The Collection
            // attribute keeps other tests that swap it from running alongside this one.
            Func<string, Stream> previous = Serial.OpenPort;
            Serial.OpenPort = openPort;
            try {
                manager.DongleFound("COM7");
            }
            finally {
                Serial.OpenPort = previous;
            }
            return manager;
        }

        [Fact]
        public void ScanResponsesReachTheManagerAndALostPortPowersItOff() {
            var port = new PortStream();
            Manager manager = Open(name => port);

            Assert.Equal(ManagerState.PoweredOn, manager.state);
            // get_connections, then the monitor's scan: set_scan_parameters(75, 50, 1) and discover(1)
            Assert.Equal(new byte[] { 0, 0, 0, 6, 0, 5, 6, 7, 75, 0, 50, 0, 1, 0, 1, 6, 2, 1 }, port.written);

            // An 18-byte advertising field: length 17, type 7, then the profile's custom UUID
            // 0x0001 as 16 bytes, low byte first.
            byte[] advertisement = new byte[] { 17, 7 }.Concat(new Profile().CustomUuid(0x0001).ReversedData()).ToArray();
            // 29 counts the bytes after the 4-byte header: 11 fixed bytes, which include the
            // address 1 to 6 and the data length 18, then the 18 advertising bytes.
            byte[] scanResponse = new byte[] { 0x80, 29, 6, 0, 0xc4, 0, 1, 2, 3, 4, 5, 6, 0, 0xff, 18 }.Concat(advertisement).ToArray();
            // The split inside the header and the second full copy check two things: the manager
            // joins bytes across reads, and a peripheral heard twice is listed only once.
            port.Feed(scanResponse.Take(7).ToArray());
            port.Feed(scanResponse.Skip(7).Concat(scanResponse).ToArray());
            PumpUntil(() => manager.peripherals.Count > 0);

            // The address bytes 1 to 6 come back reversed as the identifier.
            Assert.Equal(new[] { "06:05:04:03:02:01" }, manager.peripherals.Select(p => p.identifier));

            port.End();
            PumpUntil(() => manager.state == ManagerState.PoweredOff);

            Assert.Equal(ManagerState.PoweredOff, manager.state);
        }
    }
}
