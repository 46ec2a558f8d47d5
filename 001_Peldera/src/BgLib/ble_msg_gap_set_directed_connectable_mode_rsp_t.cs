/*
 * Directed-connectable-mode response whose only data is its ErrorCode result.
 */
namespace Peldera.BgLib
{
    public class ble_msg_gap_set_directed_connectable_mode_rsp_t: Response
    {
        public ErrorCode result; /* @property ble_msg_gap_set_directed_connectable_mode_rsp.result */
    }
}
