/*
 * Writes raw bytes out and reports errors through a plain EventHandler event.
 */
using System;

namespace Peldera.BgLib {
    public interface ISerial {
        event EventHandler SerialErrorEventHandler;
        void SerialWrite(Byte[] data);
    }
}
