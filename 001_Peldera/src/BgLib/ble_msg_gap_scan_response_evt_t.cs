using System;

namespace Peldera.BgLib
{
    public class ble_msg_gap_scan_response_evt_t: Event
    {
        public DBM rssi; /* @property ble_msg_gap_scan_response.rssi @brief RSSI value [dBm] */
        /// <summary>
        /// Separates advertisements from scan responses; one device can send both.
        /// </summary>
        public byte packet_type; /* @property ble_msg_gap_scan_response.packet_type @brief Advertisement packet type
 * <table>
 * <tr><th>Value </th><th>Name </th></tr>
 * <tr><td>0 </td><td>advertisement </td></tr>
 * <tr><td>2 </td><td>scan response </td></tr>
 * </table> */
        public Address sender; /* @property ble_msg_gap_scan_response.sender @brief Bluetooth address of the sender */
        public byte address_type; /* @property ble_msg_gap_scan_response.address_type @brief Address type
 * <table>
 * <tr><th>Value </th><th>Name </th></tr>
 * <tr><td>0 </td><td>Public address</td></tr>
 * <tr><td>1 </td><td>Random address</td></tr>
 * </table> */
        public byte bond; /* @property ble_msg_gap_scan_response.bond @brief Bond handle if sender is bonded, 0xFF otherwise */
        /// <summary>
        /// At most 31 bytes of raw data, which must be parsed here into advertising structures.
        /// </summary>
        public byte[] data; /* @property ble_msg_gap_scan_response.data @brief Scan response data (max 31 bytes) */
    }
}
