namespace Peldera.BgLib
{
    /// <summary>
    /// Both modes are plain bytes, so values outside the listed tables are not rejected.
    /// </summary>
    public class ble_msg_gap_mode_changed_evt_t: Event
    {
        /// <summary>
        /// Compare against the listed numbers, since no enum is defined here.
        /// </summary>
        public byte discover; /* @property ble_msg_gap_mode_changed.discover @brief New discoverable mode
 * <table>
 * <tr><th>Value </th><th>Name </th></tr>
 * <tr><td>0 </td><td>gap_non_discoverable </td></tr>
 * <tr><td>1 </td><td>gap_limited_discoverable </td></tr>
 * <tr><td>2 </td><td>gap_general_discoverable </td></tr>
 * <tr><td>3 </td><td>gap_broadcast </td></tr>
 * <tr><td>4 </td><td>gap_user_data </td></tr>
 * </table> */
        public byte connect; /* @property ble_msg_gap_mode_changed.connect @brief New connectable mode
 * <table>
 * <tr><th>Value </th><th>Name </th></tr>
 * <tr><td>0 </td><td>gap_non_connectable </td></tr>
 * <tr><td>1 </td><td>gap_directed_connectable </td></tr>
 * <tr><td>2 </td><td>gap_undirected_connectable </td></tr>
 * <tr><td>3 </td><td>gap_scannable_connectable </td></tr>
 * </table> */
    }
}
