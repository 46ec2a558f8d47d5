// Part of the dongle stand-in: plugs the stand-in dongles into Peldera's serial seam
// (Serial.OpenPort) for their own port names; every other name still opens a real serial port.
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Bluetooth;

namespace Peldera.Stubs
{
    static class SerialPorts
    {
        static readonly Dictionary<string, StandInDongle> _dongles = new Dictionary<string, StandInDongle>();
        static Func<string, Stream> _openPort;

        internal static void Plug(StandInDongle dongle)
        {
            lock (_dongles)
            {
                Func<string, Stream> open = Open;
                if (!open.Equals(Serial.OpenPort))
                {
                    _openPort = Serial.OpenPort;
                    Serial.OpenPort = Open;
                }
                _dongles[dongle.PortName] = dongle;
            }
        }

        internal static void Pull(StandInDongle dongle)
        {
            lock (_dongles) _dongles.Remove(dongle.PortName);
        }

        static Stream Open(string portName)
        {
            StandInDongle dongle;
            lock (_dongles)
                if (!_dongles.TryGetValue(portName, out dongle))
                    return _openPort(portName);
            return dongle.Open();
        }
    }
}
