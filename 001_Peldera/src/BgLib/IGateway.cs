/*
 * Sends commands by class and command byte, and accepts raw incoming bytes.
 */
using System;

namespace Peldera.BgLib {
    public interface IGateway {
        void SendCommand(Byte classId, Byte commandId, params object[] args);
        void DataReceived(Byte[] data);
    }
}
