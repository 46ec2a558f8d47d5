/*
 * Empty response type: it carries no fields beyond the Response base.
 */
namespace Peldera.BgLib
{
    public class ble_msg_sm_set_oob_data_rsp_t: Response
    {
    }
}
