/*
 * Empty response type: it carries no fields beyond the Response base.
 */
namespace Peldera.BgLib
{
    public class ble_msg_test_phy_tx_rsp_t: Response
    {
    }
}
