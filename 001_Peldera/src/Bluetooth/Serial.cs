using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;
using Peldera.BgLib;

namespace Peldera.Serial { }

namespace Peldera.Bluetooth
{
    /// <summary>
    /// The serial link to the dongle. Commands are written to the port; the bytes read from it are
    /// handed to the gateway on the manager's dispatcher, and a failing port raises
    /// SerialErrorEventHandler there too. (BeginInvoke takes a priority: Mono's Dispatcher lacks the
    /// other overloads.)
    /// </summary>
    internal class Serial : ISerial, IDisposable
    {
        /// <summary>
        /// Opens the byte stream of the named port; a SerialPort by default (the dongle is a USB
        /// CDC port: 115200 8N1). Throws when the port cannot be opened.
        /// </summary>
        internal static Func<string, Stream> OpenPort = portName =>
        {
            var port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            return port.BaseStream;
        };

        public event EventHandler SerialErrorEventHandler;

        Dispatcher _dispatcher;
        IGateway _gateway;
        Stream _stream;

        public Serial(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public void Initialize(IGateway gateway)
        {
            _gateway = gateway;
        }

        public void Open(string portName)
        {
            Close();
            Stream stream = OpenPort(portName);
            _stream = stream;
            var reader = new Thread(() => Read(stream));
            reader.IsBackground = true;
            reader.Start();
        }

        void Read(Stream stream)
        {
            byte[] buffer = new byte[256];
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] bytes = new byte[count];
                    Array.Copy(buffer, bytes, count);
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (_stream == stream) _gateway.DataReceived(bytes);
                    }));
                }
            }
            catch (Exception e)
            {
                Logging.Log(Manager.SerialPortLoggingCategory, Logging.Level.Debug, "serial port read ended: " + e.Message);
            }
            // The port ended without Close being called: it has failed or gone.
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => Failed(stream)));
        }

        void Failed(Stream stream)
        {
            if (_stream != stream) return;
            Logging.Log(Manager.SerialPortLoggingCategory, Logging.Level.Warning, "serial port error");
            if (SerialErrorEventHandler != null) SerialErrorEventHandler(this, EventArgs.Empty);
        }

        public void SerialWrite(byte[] data)
        {
            Stream stream = _stream;
            if (stream == null) throw new InvalidOperationException("serial port is not open");
            try
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
            catch (Exception e)
            {
                Logging.Log(Manager.SerialPortLoggingCategory, Logging.Level.Warning, "serial port write failed: " + e.Message);
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => Failed(stream)));
            }
        }

        public void Close()
        {
            Stream stream = _stream;
            _stream = null;
            if (stream == null) return;
            try
            {
                stream.Dispose();
            }
            catch (Exception e)
            {
                Logging.Log(Manager.SerialPortLoggingCategory, Logging.Level.Debug, "serial port close: " + e.Message);
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
