/*
 * Destinations for navigation inside the main window: main, coach, hour-by-hour, explanation.
 */
namespace QuaveRia.Wpf.Enums
{
    public enum MainNavigationType
    {
        Main,
        Coach,
        HourByHour,
        CoachExplanation
    }
}
