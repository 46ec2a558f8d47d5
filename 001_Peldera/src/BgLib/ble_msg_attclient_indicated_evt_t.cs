using System;

namespace Peldera.BgLib
{
    public class ble_msg_attclient_indicated_evt_t: Event
    {
        public Connection connection; /* @property ble_msg_attclient_indicated.connection @brief Connection handle */
        /// <summary>
        /// Handles repeat across links, so identify the source by connection together with
        /// attrhandle.
        /// </summary>
        public ushort attrhandle;  /* @property ble_msg_attclient_indicated.attrhandle @brief Attribute handle */
    }
}
