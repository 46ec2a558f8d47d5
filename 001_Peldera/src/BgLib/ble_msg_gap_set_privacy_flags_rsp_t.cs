/*
 * Empty response type: it carries no fields beyond the Response base.
 */
namespace Peldera.BgLib
{
    public class ble_msg_gap_set_privacy_flags_rsp_t: Response
    {
    }
}
