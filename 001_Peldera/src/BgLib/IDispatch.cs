/*
 * Receives each parsed message as a Header plus payload bytes, with replies and events on separate
 * methods.
 */
using System;
using System.Collections.Generic;

namespace Peldera.BgLib {
    public interface IDispatch {
        void DispatchResponse(Header header, List<Byte> data);
        void DispatchEvent(Header header, List<Byte> data);
    }
}
