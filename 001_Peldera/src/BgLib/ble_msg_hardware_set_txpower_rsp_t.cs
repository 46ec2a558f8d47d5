/*
 * Empty response type: it carries no fields beyond the Response base.
 */
namespace Peldera.BgLib
{
    public class ble_msg_hardware_set_txpower_rsp_t: Response
    {
    }
}
