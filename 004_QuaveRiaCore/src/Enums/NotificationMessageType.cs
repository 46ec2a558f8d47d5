/*
 * RemainingTime and Percentage alias Time (0) and Percent (1); InsightsReady is 2.
 */
namespace QuaveRia.Core.Enums
{
    public enum NotificationMessageType
    {
        Time,
        Percent,
        InsightsReady,
        RemainingTime = Time,
        Percentage = Percent
    }
}
